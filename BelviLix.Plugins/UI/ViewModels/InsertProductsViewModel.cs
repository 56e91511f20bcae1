/*
 * Turns the products of a device list or a space project into dialog rows and writes the user's
 * system choices back. Each InsertProductItem resolves its current system IDs to entries of its
 * owner's lists when it is built, and the dialog changes those properties. Apply then pushes them
 * back through a setter delegate into the variant or product instance, and sets the four piping
 * systems on climate-beam variants. Apply does nothing unless SelectSystems is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelviLix.Plugins.Models.Spaces;
using BelviLix.Plugins.Models.Ventilation;

namespace BelviLix.Plugins.UI.ViewModels
{
    /// <summary>
    /// The insert dialog's data: the products to insert, each with its chosen ventilation system (and piping systems for beams).
    /// Without a heating/cooling list, the beams keep the piping systems they came with.
    /// </summary>
    public class InsertProductsViewModel
    {
        public InsertProductsViewModel(List<AirDevice> airDevices, List<BelviLixProjectSystem> ventilationSystems, List<BelviLixProjectSystem> heatingCoolingSystems, bool selectSystems)
        {
            VentilationSystems = ventilationSystems ?? new List<BelviLixProjectSystem>();
            // Kept null rather than replaced, because a null list is what makes Apply skip the
            // beams' piping systems.
            HeatingCoolingSystems = heatingCoolingSystems;
            SelectSystems = selectSystems;
            // Runs after the lists are set, since each row reads them in its constructor.
            AddDevices(airDevices);
        }

        // The products of a space project are its placed instances; without any, the selected variants of its devices.
        public InsertProductsViewModel(SpaceProject spaceProject, List<BelviLixProjectSystem> ventilationSystems, List<BelviLixProjectSystem> heatingCoolingSystems, bool selectSystems)
            : this((List<AirDevice>)null, ventilationSystems, heatingCoolingSystems, selectSystems)
        {
            var airDevices = spaceProject.AirDevices ?? new List<AirDevice>();
            foreach (var space in spaceProject.SpaceList ?? new Spaces())
            {
                foreach (var instance in space.ProductInstances ?? new List<ProductInstance>())
                {
                    // Searches the variants of all devices for the instance's variant ID, skipping
                    // devices without variants. With no match, a space named "Office" gives
                    // "Office: " followed by the instance's VariantId.
                    var variant = airDevices.Where(d => d.Variants != null).SelectMany(d => d.Variants).FirstOrDefault(v => v?.ID == instance.VariantId);
                    var name = $"{space.Name}: {(variant != null ? variant.GetAirDeviceProductCodeAll() : instance.VariantId)}";
                    // No variant is passed, so these rows are never climate beams and Apply only
                    // writes the system ID back into the instance.
                    Products.Add(new InsertProductItem(this, name, null, instance.SystemId, id => instance.SystemId = id));
                }
            }
            // Products was empty before the loop, so the devices are listed only when no space has
            // any instance.
            if (Products.Count == 0)
            {
                AddDevices(airDevices);
            }
        }

        public List<BelviLixProjectSystem> VentilationSystems { get; }

        public List<BelviLixProjectSystem> HeatingCoolingSystems { get; }

        public bool SelectSystems { get; }

        public List<InsertProductItem> Products { get; } = new List<InsertProductItem>();

        public bool HasClimateBeams => Products.Any(p => p.IsClimateBeam);

        public void Apply()
        {
            if (SelectSystems)
            {
                Products.ForEach(p => p.Apply(HeatingCoolingSystems != null));
            }
        }

        private void AddDevices(List<AirDevice> airDevices)
        {
            foreach (var airDevice in airDevices ?? new List<AirDevice>())
            {
                // Indexes the selected variant directly, so a device needs non-null Variants and a
                // selected index in range.
                var variant = airDevice.Variants[airDevice.GetSelectedVariantIndex()];
                Products.Add(new InsertProductItem(this, airDevice.GetSelectedVariantProductCodeAll(), variant, variant.SystemId, id => variant.SystemId = id));
            }
        }
    }

    public class InsertProductItem
    {
        // No ProductInstance field: its Point3D members would keep this class from loading on Mono.
        private readonly AirDeviceVariant variant;
        private readonly Action<string> setSystemId;

        public InsertProductItem(InsertProductsViewModel owner, string name, AirDeviceVariant variant, string systemId, Action<string> setSystemId)
        {
            this.variant = variant;
            this.setSystemId = setSystemId;
            Name = name;
            // Find gives null for a null ID or for one missing from the list, so the row then
            // starts with no system chosen.
            VentilationSystem = Find(owner.VentilationSystems, systemId);
            if (variant is ClimateBeamVariant beam)
            {
                HeatingSystem = Find(owner.HeatingCoolingSystems, beam.HeatingSystem?.ID);
                HeatingRetSystem = Find(owner.HeatingCoolingSystems, beam.HeatingRetSystem?.ID);
                CoolingSystem = Find(owner.HeatingCoolingSystems, beam.CoolingSystem?.ID);
                CoolingRetSystem = Find(owner.HeatingCoolingSystems, beam.CoolingRetSystem?.ID);
            }
        }

        public string Name { get; }

        public bool IsClimateBeam => variant is ClimateBeamVariant;

        public BelviLixProjectSystem VentilationSystem { get; set; }

        public BelviLixProjectSystem HeatingSystem { get; set; }

        public BelviLixProjectSystem HeatingRetSystem { get; set; }

        public BelviLixProjectSystem CoolingSystem { get; set; }

        public BelviLixProjectSystem CoolingRetSystem { get; set; }

        internal void Apply(bool pipingSystems)
        {
            // A row with no system chosen writes a null ID, clearing the earlier one.
            setSystemId(VentilationSystem?.ID);
            if (pipingSystems && variant is ClimateBeamVariant beam)
            {
                // The chosen entries of the heating/cooling list replace the beam's own system
                // objects, and a null choice clears that system.
                beam.HeatingSystem = HeatingSystem;
                beam.HeatingRetSystem = HeatingRetSystem;
                beam.CoolingSystem = CoolingSystem;
                beam.CoolingRetSystem = CoolingRetSystem;
            }
        }

        private static BelviLixProjectSystem Find(List<BelviLixProjectSystem> systems, string id)
        {
            return id == null ? null : systems?.FirstOrDefault(s => s.ID == id);
        }
    }
}
