// Stand-in for Prism.Forms: ViewModelLocator, which gives a page its view model.
// A page created by navigation is autowired unless its XAML set AutowireViewModel="False";
// a page or view written in XAML with prism:ViewModelLocator.AutowireViewModel="True" (for
// instance the master page inside a MasterDetailPage) is autowired when XAML sets it.
// The view model type is the one given with RegisterForNavigation<TView, TViewModel>, else
// found by name: for view "X.Views.FooPage" the type "X.ViewModels.FooPageViewModel" in any
// loaded assembly, else the only type named "FooPageViewModel" in a namespace containing
// ".ViewModels". The view model is resolved from the container (constructor injection), with
// an INavigationService bound to the page, and set as the BindingContext.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Prism.Ioc;
using Prism.Navigation;
using Xamarin.Forms;

namespace Prism.Mvvm
{
    public static class ViewModelLocator
    {
        public static readonly BindableProperty AutowireViewModelProperty =
            BindableProperty.CreateAttached("AutowireViewModel", typeof(bool?), typeof(ViewModelLocator), null,
                propertyChanged: OnAutowireViewModelChanged);

        public static bool? GetAutowireViewModel(BindableObject bindable)
        {
            return (bool?)bindable.GetValue(AutowireViewModelProperty);
        }

        public static void SetAutowireViewModel(BindableObject bindable, bool? value)
        {
            bindable.SetValue(AutowireViewModelProperty, value);
        }

        static void OnAutowireViewModelChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if ((bool?)newValue == true)
                Autowire(bindable);
        }

        static void Autowire(BindableObject view)
        {
            var container = UnityContainerExtension.Current;
            if (container == null)
                return;

            var viewModelType = FindViewModelType(container, view.GetType());
            if (viewModelType == null)
                return;

            INavigationService navigationService = view is Page page
                ? PageNavigationService.ForPage(container, page)
                : new PageNavigationService(container, null);
            view.BindingContext = container.ResolveWithNavigationService(viewModelType, navigationService);
        }

        static readonly Dictionary<Type, Type> _found = new Dictionary<Type, Type>();

        internal static Type FindViewModelType(UnityContainerExtension container, Type viewType)
        {
            var registered = container.GetRegisteredViewModelType(viewType);
            if (registered != null)
                return registered;

            lock (_found)
            {
                if (_found.TryGetValue(viewType, out var cached))
                    return cached;

                var fullName = viewType.FullName.Replace(".Views.", ".ViewModels.") + "ViewModel";
                var shortName = viewType.Name + "ViewModel";
                var assemblies = CandidateAssemblies(viewType.GetTypeInfo().Assembly);

                Type result = assemblies.Select(a => a.GetType(fullName, false)).FirstOrDefault(t => t != null);
                if (result == null)
                {
                    var byShortName = assemblies
                        .SelectMany(SafeTypes)
                        .Where(t => t.Name == shortName && t.Namespace != null && (t.Namespace + ".").Contains(".ViewModels."))
                        .Distinct()
                        .ToList();
                    if (byShortName.Count == 1)
                        result = byShortName[0];
                }

                _found[viewType] = result;
                return result;
            }
        }

        // The view's assembly, the assemblies it references, and all loaded ones.
        static List<Assembly> CandidateAssemblies(Assembly viewAssembly)
        {
            var list = new List<Assembly> { viewAssembly };
            foreach (var reference in viewAssembly.GetReferencedAssemblies())
            {
                try { list.Add(Assembly.Load(reference)); }
                catch (Exception) { }
            }
            list.AddRange(AppDomain.CurrentDomain.GetAssemblies());
            return list.Distinct().Where(a => !a.IsDynamic).ToList();
        }

        static IEnumerable<Type> SafeTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
            catch (Exception) { return Enumerable.Empty<Type>(); }
        }
    }
}
