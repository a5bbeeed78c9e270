/*
 * Hosts the engine as a service: Main hands it to the service control manager, OnStart creates and
 * starts a new Engine, and OnStop stops the engine Engine.Current points at, if there is one.
 */
namespace PellaLor.Enterprise {
    using System.ServiceProcess;

    /// <summary>
    /// The Windows service "PellaLor" that runs the engine.
    /// </summary>
    public class EngineService : ServiceBase {
        public EngineService() {
            this.ServiceName = "PellaLor";
        }

        public static void Main() {
            ServiceBase.Run(new EngineService());
        }

        protected override void OnStart(string[] args) {
            new Engine().Start();
        }

        protected override void OnStop() {
            if (Engine.Current != null)
                Engine.Current.Stop();
        }
    }
}
