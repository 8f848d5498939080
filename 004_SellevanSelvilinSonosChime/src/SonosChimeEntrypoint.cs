/*
 * Builds the driver controller for each creation request: it loads driver resources from the
 * arguments, creates the chime entity from both, then wraps that entity with its id and
 * configuration controller in a dispatching controller.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Sellevan.Selvilin.SonosChime;

namespace Sellevan.Selvilin.SonosChime
{
    public class SonosChimeEntryPoint : DriverAssemblyEntryPoint
    {
        public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
        {
            DriverImplementationResources resources =
                DriverImplementationResources.FromCreationArgs(args, typeof(SonosChimeEntryPoint));

            SonosChimeEntity entity = new SonosChimeEntity(args, resources);

            // The same entity instance supplies the id, the entity and its configuration
            // controller, so all three stay consistent.
            return new DispatchingDeviceController(
                new ConfigurableDriverEntity(
                    entity.ControllerId,
                    entity,
                    entity.ConfigurationController),
                args,
                null);
        }
    }
}
