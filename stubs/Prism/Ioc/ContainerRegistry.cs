// Stand-in for Prism.Unity.Forms: IContainerRegistry / IContainerProvider and their one
// implementation, which hands every registration and resolution on to the Unity container
// (Unity.UnityContainer from the served Unity package). It also keeps the table of page names
// registered for navigation and the view -> view model pairs given at registration.
using System;
using System.Collections.Generic;
using Unity;
using Unity.Resolution;
using Xamarin.Forms;

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        void Register<T>();
        void Register<TFrom, TTo>() where TTo : TFrom;
        void RegisterSingleton<T>();
        void RegisterSingleton<TFrom, TTo>() where TTo : TFrom;
        void RegisterInstance<T>(T instance);

        // Called by RegisterForNavigation (Prism.Ioc.NavigationRegistrationExtensions).
        void RegisterPageForNavigation(Type viewType, Type viewModelType, string name);
    }

    public interface IContainerProvider
    {
        T Resolve<T>();
        object Resolve(Type type);
    }

    public class UnityContainerExtension : IContainerRegistry, IContainerProvider
    {
        readonly Dictionary<string, Type> _pagesByName = new Dictionary<string, Type>();
        readonly Dictionary<Type, Type> _viewModelsByView = new Dictionary<Type, Type>();

        // The container of the running app (set by PrismApplication): XAML-side autowiring
        // (ViewModelLocator) finds the container through it.
        internal static UnityContainerExtension Current { get; set; }

        public UnityContainerExtension(IUnityContainer container)
        {
            Instance = container;
        }

        public IUnityContainer Instance { get; }

        public void Register<T>()
        {
            Instance.RegisterType<T>();
        }

        public void Register<TFrom, TTo>() where TTo : TFrom
        {
            Instance.RegisterType<TFrom, TTo>();
        }

        public void RegisterSingleton<T>()
        {
            Instance.RegisterSingleton<T>();
        }

        public void RegisterSingleton<TFrom, TTo>() where TTo : TFrom
        {
            Instance.RegisterSingleton<TFrom, TTo>();
        }

        public void RegisterInstance<T>(T instance)
        {
            Instance.RegisterInstance<T>(instance);
        }

        public void RegisterPageForNavigation(Type viewType, Type viewModelType, string name)
        {
            _pagesByName[name ?? viewType.Name] = viewType;
            if (viewModelType != null)
                _viewModelsByView[viewType] = viewModelType;
        }

        public T Resolve<T>()
        {
            return Instance.Resolve<T>();
        }

        public object Resolve(Type type)
        {
            return Instance.Resolve(type);
        }

        // Resolves a type, giving every INavigationService it asks for the one passed here.
        internal object ResolveWithNavigationService(Type type, Navigation.INavigationService navigationService)
        {
            return Instance.Resolve(type, new DependencyOverride(typeof(Navigation.INavigationService), navigationService));
        }

        internal Type GetPageType(string name)
        {
            _pagesByName.TryGetValue(name, out var type);
            return type;
        }

        // The name a page type was registered under (the first one), or its class name.
        internal string GetPageName(Type viewType)
        {
            foreach (var pair in _pagesByName)
                if (pair.Value == viewType)
                    return pair.Key;
            return viewType.Name;
        }

        internal Type GetRegisteredViewModelType(Type viewType)
        {
            _viewModelsByView.TryGetValue(viewType, out var type);
            return type;
        }
    }

    public static class NavigationRegistrationExtensions
    {
        // Registers page TView for navigation under name (default: its class name); its view
        // model is found by the naming convention (see Prism.Mvvm.ViewModelLocator).
        public static void RegisterForNavigation<TView>(this IContainerRegistry containerRegistry, string name = null)
            where TView : Page
        {
            containerRegistry.RegisterPageForNavigation(typeof(TView), null, name);
        }

        // Registers page TView for navigation with TViewModel as its view model.
        public static void RegisterForNavigation<TView, TViewModel>(this IContainerRegistry containerRegistry, string name = null)
            where TView : Page
        {
            containerRegistry.RegisterPageForNavigation(typeof(TView), typeof(TViewModel), name);
        }
    }
}
