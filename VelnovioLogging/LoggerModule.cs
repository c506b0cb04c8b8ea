/*
 * Registers two ILogger bindings, each told apart by name.
 */
using Ninject.Modules;
using Ninject;
using Ninject.Syntax;

namespace Velnovio.Logging
{
    public class LoggerModule : NinjectModule
    {
        public override void Load()
        {
            Bind<ILogger>().To<ClientLogger>().Named("ClientLogger");
            // Singleton scope means Logger's constructor configures log4net once.
            Bind<ILogger>().To<Logger>().InSingletonScope().Named("Logger");
        }  
    }
}
