// Stand-in for Prism.Unity.Forms: PrismApplication, the base of the app's App (App.xaml's root
// <prism:PrismApplication>, namespace Prism.Unity, assembly Prism.Unity.Forms).
// The constructor does the start-up: it creates the Unity container, registers the services
// Prism provides (the container itself, IEventAggregator as a singleton, INavigationService,
// IPageDialogService), lets the platform register its types (IPlatformInitializer), then calls
// the app's RegisterTypes, then its OnInitialized.
using System;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation;
using Prism.Services;
using Unity;
using Xamarin.Forms;

namespace Prism.Unity
{
    public abstract class PrismApplication : Application
    {
        protected PrismApplication(IPlatformInitializer platformInitializer = null)
        {
            var container = new UnityContainerExtension(new UnityContainer());
            UnityContainerExtension.Current = container;
            Container = container;

            container.RegisterInstance<IContainerProvider>(container);
            container.RegisterInstance<IContainerRegistry>(container);
            container.RegisterInstance<UnityContainerExtension>(container);
            container.RegisterSingleton<IEventAggregator, EventAggregator>();
            container.RegisterSingleton<IPageDialogService, PageDialogService>();
            // A view model gets a service bound to its page (see ViewModelLocator); anything
            // else that asks gets one bound to no page, which navigates from the visible page.
            container.Instance.RegisterFactory<INavigationService>(c => new PageNavigationService(container, null));

            NavigationService = container.Resolve<INavigationService>();
            ModalPopped += PageNavigationService.OnModalPopped;

            platformInitializer?.RegisterTypes(container);
            RegisterTypes(container);
            OnInitialized();
        }

        public IContainerProvider Container { get; }

        protected INavigationService NavigationService { get; set; }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract void OnInitialized();
    }
}
