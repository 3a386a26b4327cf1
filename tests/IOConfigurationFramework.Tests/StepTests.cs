/*
 * Tests for the step helpers in IOConfigFrameworkUtil and for engine-setting helpers. The private
 * IsPluginInstalled helper builds a create-session step, stores configuration data under the
 * step's configurations property, runs the util, and reads back the "IsPluginInstalled" attribute
 * that the util sets on the step. Other tests cover the step-type checks, the auto-create variable
 * location, plugin capability checks with their messages, and the mapping of adapter keys to
 * capabilities.
 */
using System;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.IOConfigurationFramework;
using NationalInstruments.TestStand.IOConfigurationPlugin;
using Xunit;

namespace IOConfigurationFramework.Tests
{
    public partial class HostTests
    {
        [Fact]
        public void AStepIsMarkedWhetherItsPluginIsInstalled()
        {
            // Turned into a property object so that its PluginId field can be rewritten below.
            var stepData = _mHost.GetConfiguration("Bench.sfp").ToPropertyObject(_mHost.Engine);
            Assert.True(IsPluginInstalled(stepData));
            // Changing PluginId to an unknown ID makes the attribute false.
            stepData.SetValString("PluginId", 0, "{none}");
            Assert.False(IsPluginInstalled(stepData));

            var emptyStep = new Step(IOConfigsConstants.CreateSessionStepTypeName);
            // A step with no configuration data gets no attribute at all, rather than one set to
            // false.
            IOConfigFrameworkUtil.IsPluginInstalled(_mHost.Engine, emptyStep);
            Assert.False(emptyStep.AsPropertyObject().Attributes.Exists("IsPluginInstalled"));
        }

        bool IsPluginInstalled(PropertyObject stepData)
        {
            var step = new Step(IOConfigsConstants.CreateSessionStepTypeName);
            // Places the configuration data as the first element of the step's configurations
            // property.
            step.AsPropertyObject().GetPropertyObject(IOConfigsConstants.IOConfigurationsLookup, 0).SetPropertyObjectByOffset(0, 1, stepData);
            IOConfigFrameworkUtil.IsPluginInstalled(_mHost.Engine, step);
            // GetValBoolean expects the attribute to exist, so this helper relies on the util
            // having set it.
            return step.AsPropertyObject().Attributes.GetValBoolean("IsPluginInstalled", 0);
        }

        [Fact]
        public void StepTypesAndTheAutoCreateLocationAreTold()
        {
            var create = new Step(IOConfigsConstants.CreateSessionStepTypeName);
            var apply = new Step(IOConfigsConstants.ApplySessionStepTypeName);
            var measure = new Step(IOConfigsConstants.ApplySessionAndTakeMeasurementsStepTypeName);
            Assert.True(IOConfigFrameworkUtil.IsStepOfCreateSessionType(create));
            Assert.False(IOConfigFrameworkUtil.IsStepOfCreateSessionType(apply));
            Assert.True(IOConfigFrameworkUtil.IsStepOfApplySessionType(apply));
            // The measure step type does not count as an apply-session step, even though both
            // names point to apply steps.
            Assert.False(IOConfigFrameworkUtil.IsStepOfApplySessionType(measure));
            Assert.True(IOConfigFrameworkUtil.IsStepofApplySessionAndTakeMeasurementsType(measure));
            Assert.False(IOConfigFrameworkUtil.IsStepofApplySessionAndTakeMeasurementsType(create));

            // Sets the station option and reads it back, so the helper must reflect the current
            // station setting.
            _mHost.Engine.StationOptions.AutoCreateVariableLocation = AutoCreateVariableLocationOptions.FileGlobals;
            Assert.Equal(AutoCreateVariableLocationOptions.FileGlobals, IOConfigFrameworkHelper.GetVariableLocationFromSettings(_mHost.Engine));
        }

        [Fact]
        public void CapabilitiesAreCheckedWithTheirMessages()
        {
            Assert.True(IOConfigFrameworkHelper.IsPluginCapabilitySupported(_mHost.Engine, HostFixture.StudioId, "DMM", PluginCapabilities.PythonAdapter, out var error));
            Assert.Equal(string.Empty, error);
            // The LabVIEW NXG capability is reported by a readable adapter name, while
            // SupportsPinMap appears by its enum name.
            Assert.False(IOConfigFrameworkHelper.IsPluginCapabilitySupported(_mHost.Engine, HostFixture.StudioId, "DMM", PluginCapabilities.LVNxgAdapter, out error));
            Assert.Equal("The instrument type DMM does not support the LabVIEW NXG adapter.", error);
            Assert.False(IOConfigFrameworkHelper.IsPluginCapabilitySupported(_mHost.Engine, HostFixture.StudioId, "DMM", PluginCapabilities.SupportsPinMap, out error));
            Assert.Equal("The instrument type DMM does not support SupportsPinMap.", error);
            // An unknown plugin ID gives the same text as a failed lookup by ID.
            Assert.False(IOConfigFrameworkHelper.IsPluginCapabilitySupported(_mHost.Engine, "{none}", "DMM", PluginCapabilities.GAdapter, out error));
            Assert.Equal("No I/O configuration plugin with ID {none} is installed.", error);
        }

        [Fact]
        public void AdapterKeysMapToCapabilitiesAndOtherKeysAreRejected()
        {
            Assert.Equal(PluginCapabilities.CVIAdapter, IOConfigFrameworkHelper.GetAdapterCapability(_mHost.Engine, "DLL Flexible Prototype Adapter"));
            Assert.Equal(PluginCapabilities.GAdapter, IOConfigFrameworkHelper.GetAdapterCapability(_mHost.Engine, "G Flexible VI Adapter"));
            Assert.Equal("No Such Adapter is not a valid adapter key name.",
                Assert.Throws<Exception>(() => IOConfigFrameworkHelper.GetAdapterCapability(_mHost.Engine, "No Such Adapter")).Message);
            Assert.Equal("I/O sessions are not supported for the Sequence adapter.",
                Assert.Throws<Exception>(() => IOConfigFrameworkHelper.GetAdapterCapability(_mHost.Engine, "Sequence Adapter")).Message);
        }
    }
}
