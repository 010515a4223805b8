/*
 * Lazily builds one shared locator, on the first read of Current, around a Unity container with
 * Window1ViewModel registered. Resolve<T> and the Window1ViewModel property both forward to that
 * container. The type is registered without a lifetime manager, so each resolve returns a new view
 * model.
 */
using Unity;

namespace PelbeTro.Comic
{
    public class UnityServiceLocator
    {
        private static UnityServiceLocator s_current;

        private static IUnityContainer ConfigureUnityContainer()
        {
            IUnityContainer container = new UnityContainer();

            container.RegisterType<Window1ViewModel>();

            return container;
        }

        public static UnityServiceLocator Current
        {
            get
            {
                if (s_current == null)
                {
                    s_current = new UnityServiceLocator(ConfigureUnityContainer());
                }

                return s_current;
            }
        }

        private IUnityContainer _container;

        public T Resolve<T>()
        {
            return _container.Resolve<T>();
        }

        public Window1ViewModel Window1ViewModel
        {
            get 
            {
                return _container.Resolve<Window1ViewModel>();
            }
        }

        /// <summary>
        /// Protected, so instances come only from Current or from a subclass.
        /// </summary>
        protected UnityServiceLocator(IUnityContainer container)
        {
            _container = container;
        }
    }
}
