/*
 * The class sits between the SDK driver host and a device-specific subclass. The constructor wires
 * up a linker, a debug switch and the license before any configuration arrives. Each configuration
 * pass then flows through ApplyConfigurationItems. It runs the base validation into eDict, pushes
 * license key changes, re-applies a registered wrapper or runs registered steps, and strips linker
 * retry errors before returning. Subclasses call useWrapper or useApply to register those hooks,
 * and onInitialize and onUpdate then route to the wrapper or the update delegate instead of the
 * base. Dispose releases the license, debug switch, saved-config scheduling, linker and the
 * polling registration.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Reflection;
using static Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController;

namespace SOLNOTEC.SDK.Host
{
    public class CPLLCSDKExtension : CPLLCSDKExtensionBase
    {
        /// <summary>
        /// Owns linking and retry state; its console and exception output is routed back through
        /// this instance.
        /// </summary>
        private readonly CPLLCSDKLinker _linker;

        /// <summary>
        /// Stays true until the first apply call whose action is not ApplyProperties and whose step
        /// is not the ignored one.
        /// </summary>
        private bool _firstApply = true;
        /// <summary>
        /// Recomputed on every apply call and read by handleApplyConfigurationItemsReturn.
        /// </summary>
        private bool _clearRetrying;

        private ICPLLCDevice _wrapperDevice;
        private ICPLLCDeviceExtension _wrapperExtension;
        /// <summary>
        /// Set by useWrapper only when apply is requested and a wrapper was given.
        /// </summary>
        private bool _applyWrapper;

        /// <summary>
        /// Optional steps run after a clean apply, and an optional replacement for onUpdate, both
        /// set through useApply.
        /// </summary>
        private Action _applySteps;
        private Action _applyUpdate;

        protected CPLLCSDKExtension(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, string module)
        : base(args, resources, cs(1104))
        {
            // Registers this instance with the polling support; Dispose releases it with
            // SOLNOTECPolling.release.
            SOLNOTECPolling.ambient = this;

            // Created before the try block, so Dispose can rely on it even if the rest of the
            // constructor failed.
            _linker = new CPLLCSDKLinker(this, cs(1105), module);
            // The lambda reads onConsole on each call, so the linker picks up the logger assigned
            // further down and any later changes.
            _linker.console = () => onConsole;
            _linker.onException = onException;

            // Setup failures are reported through onException and the constructor still returns,
            // so later members may find some of these properties unset.
            try
            {
                Entity = this;
                Base = this;
                Device = device;
                Settings = settings;
                _module = module;

                // nativePools returns false for every argument, so useNativePools ends up false.
                useNativePools = nativePools(args);

                DebugSwitch = new SOLNOTECDebugSwitch(Assembly.GetExecutingAssembly(), module, CPLLCIO.isTesting());
                onConsole = log;

                // isTesting starts from the switch state; debugChanged keeps isTesting and
                // Settings.isTesting in step afterwards.
                isTesting = DebugSwitch.isOn;
                Settings.isTesting = isTesting;

                if (!Settings.hasUi)
                    removePropertiesUI();

                onConsole?.Invoke(string.Format(cs(1106), isTesting));

                establishLicense();
                establishDebugging();
            }
            catch (Exception caught)
            {
                onException(cs(1107), caught);
            }
        }

        internal LicenseKey License { get; set; }

        internal SOLNOTECDebugSwitch DebugSwitch { get; set; }

        internal SOLNOTECLogger Logger => DebugSwitch.Logger;

        public bool isLicenseManager { get; private set; }

        public bool useNativePools { get; private set; }

        /// <summary>
        /// License and DebugSwitch are null-checked because the constructor may have failed before
        /// assigning them, and the base is disposed last.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke(cs(1108));

            License?.Dispose();
            DebugSwitch?.Dispose();
            Config?.stopSavedLater();

            _linker.Dispose();
            SOLNOTECPolling.release(this);

            base.Dispose();
        }

        #region Linking

        protected string linkedKey => _linker.linkedKey;

        protected void linkAgain(Action link)
            => _linker.linkAgain(link);

        protected void linkDone()
            => _linker.linkDone();

        protected void linkInBackground(string key, Action link)
            => _linker.linkInBackground(key, link);

        #endregion

        #region Debugging

        protected void establishDebugging()
        {
            onConsole?.Invoke(cs(1109));

            DebugSwitch.onException = onException;
            // Switch output reaches the console only while testing is on; debugChanged re-applies
            // this rule.
            DebugSwitch.onConsole = isTesting ? toConsole : null;
            DebugSwitch.onChanged = debugChanged;
            // Supplies the host init logger's DebugEnabled flag to the switch, giving false when
            // Resources or InitLogger is null.
            DebugSwitch.alsoOn = () => Resources?.InitLogger?.DebugEnabled ?? false;

            DebugSwitch.Start();
        }

        private void debugChanged(bool on)
        {
            // The argument is overwritten with the switch's own current state, so everything below
            // follows isOn.
            on = DebugSwitch.isOn;

            isTesting = on;
            Settings.isTesting = on;
            DebugSwitch.onConsole = on ? toConsole : null;

            onConsole?.Invoke(string.Format(cs(1110), on, Config != null));

            if (Config != null)
                Config.onConsole = on ? toConsole : null;

            // Hook for subclasses; the base version does nothing.
            debuggingChanged(on);
        }

        public virtual void debuggingChanged(bool on)
        {
        }

        private void log(string text)
            => DebugSwitch.Log(text);

        #endregion

        #region License

        protected void establishLicense()
        {
            string name = Assembly.GetExecutingAssembly().GetName().Name;

            // The license-manager assembly counts as licensed and creates no LicenseKey, so
            // License stays null for it.
            isLicenseManager = name == cs(1111);

            onConsole?.Invoke(string.Format(cs(1112), name, isLicenseManager));

            if (isLicenseManager)
            {
                isLicensed = true;
                return;
            }

            License = new LicenseKey(Assembly.GetExecutingAssembly(), 7200);

            License.setID(Settings.licenseKey);
            License.setBundle(Settings.licenseBundle);

            // Reads the initial state before the change callback is attached, so this first value
            // triggers no callback.
            isLicensed = License.isLicensed;

            License.onLicensed = licenseChanged;
        }

        private void licenseChanged()
        {
            onConsole?.Invoke(string.Format(cs(1132), License.isLicensed, isLicensed));

            // Notifications that repeat the current state are ignored, so onIsLicensed and
            // onLicenseExpired fire only on real transitions.
            if (isLicensed == License.isLicensed)
                return;

            isLicensed = License.isLicensed;

            if (isLicensed)
                onIsLicensed();
            else
                onLicenseExpired();

            licenseStateChanged(isLicensed);
        }

        public override void onEnd(bool reset)
        {
            onConsole?.Invoke(string.Format(cs(1113), reset, isLicensed));

            base.onEnd(reset);

            // While unlicensed, every end pass runs onLicenseExpired again after the base has
            // finished.
            if (!isLicensed)
                onLicenseExpired();
        }

        #endregion

        #region Configuration

        protected override ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format(cs(1114), action, stepId));

            // True only for the ValidateProperties call made during the first apply pass. For
            // example, a first Validate call sets this to true and clears _firstApply, so a later
            // Validate call gets false.
            _clearRetrying = _firstApply && action == ApplyConfigurationAction.ValidateProperties;

            if (action != ApplyConfigurationAction.ApplyProperties && stepId != cs(535))
                _firstApply = false;

            // This step is skipped entirely and reports no errors, without running the base.
            if (stepId == cs(535))
                return null;

            // Exceptions are caught here only when a wrapper or steps are registered; otherwise
            // they propagate to the caller.
            try
            {
                base.ApplyConfigurationItems(action, stepId, values);

                // The license key is pushed only after a pass without errors, and never for the
                // license manager, which has no License.
                if (eDict.Count == 0 && !isLicenseManager)
                {
                    bool hasKey = Attributes.ContainsKey(cs(1115));
                    bool changed = hasKey && Attributes[cs(1115)].Changed;

                    // When the attribute did not change, the previously stored key is passed to
                    // applyKey again.
                    if (changed)
                        _licenseKey = Config.getString(cs(1115));

                    License.applyKey(hasKey, changed, _licenseKey);
                }

                // Re-applies the wrapper, fetching its attributes again, after every clean pass.
                if (_applyWrapper && eDict.Count == 0)
                    applyWrapper(true);

                if (_applySteps != null && eDict.Count == 0)
                {
                    _applySteps();
                    onEnd();
                }
            }
            catch (Exception caught) when (_applyWrapper || _applySteps != null)
            {
                onException(cs(1116), caught);
            }

            onConsole?.Invoke(cs(1117));

            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// The same object is stored under both interfaces. Passing apply false keeps it for
        /// onInitialize and onUpdate but leaves re-applying to the subclass.
        /// </summary>
        protected void useWrapper<T>(T sdk, bool apply = true) where T : ICPLLCDevice, ICPLLCDeviceExtension
        {
            onConsole?.Invoke(string.Format(cs(1118), sdk != null, apply));

            _wrapperDevice = sdk;
            _wrapperExtension = sdk;
            _applyWrapper = apply && sdk != null;
        }

        protected void applyWrapper(bool retrieve = true)
        {
            onConsole?.Invoke(string.Format(cs(1119), _wrapperDevice != null, retrieve));

            if (_wrapperDevice == null)
                return;

            try
            {
                // Callers that have already retrieved the attributes pass false to avoid a second
                // fetch.
                if (retrieve)
                    _wrapperDevice.RetrieveAttributes();

                _wrapperExtension.establishActions();
                _wrapperExtension.establishEvents();
                _wrapperExtension.handleInitialization();

                // Raised after actions, events and initialization are set up, so the host sees the
                // finished definition.
                RaiseDefinitionChangedEvent();
                onEnd();
            }
            catch (Exception caught)
            {
                onException(cs(1120), caught);
            }
        }

        protected void useApply(Action steps, Action update = null)
        {
            onConsole?.Invoke(string.Format(cs(1121), steps != null, update != null));

            _applySteps = steps;
            _applyUpdate = update;
        }

        public override void onInitialize()
        {
            onConsole?.Invoke(string.Format(cs(1122), _wrapperExtension != null));

            if (_wrapperExtension == null)
            {
                base.onInitialize();
                return;
            }

            _wrapperExtension.updateUIInitialize();
        }

        /// <summary>
        /// Order of preference: the registered update delegate, then the wrapper, then the base
        /// behaviour.
        /// </summary>
        public override void onUpdate()
        {
            onConsole?.Invoke(string.Format(cs(1123), _wrapperExtension != null));

            if (_applyUpdate != null)
            {
                _applyUpdate();
                return;
            }

            if (_wrapperExtension == null)
            {
                base.onUpdate();
                return;
            }

            _wrapperExtension.updateUI();
        }

        protected override void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            onConsole?.Invoke(cs(1124));

            // The definition items are filled in before the controller is built from the same
            // arguments; Config is given the same controller.
            CPLLCIO.fillIn(Config.Args.Definition.Items);

            ConfigurationController = new DelegateDataDrivenConfigurationController(Config.Args, func, null, null);
            Config.ConfigurationController = ConfigurationController;
        }

        public static bool nativePools(DriverControllerCreationArgs args)
            => false;

        /// <summary>
        /// Hides the base method; ApplyConfigurationItems calls it to filter errors before
        /// delegating to the base.
        /// </summary>
        public new ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            onConsole?.Invoke(string.Format(cs(1125), _clearRetrying));

            // Only during the first validation, and while the linker is still retrying, are
            // entries with the retry message dropped, so an unfinished link is not reported as a
            // configuration error.
            if (_clearRetrying && _linker.isRetrying)
            {
                // Keys are collected first because removing entries from eDict while enumerating
                // it would throw.
                var retrying = new List<string>();

                foreach (KeyValuePair<string, string> error in eDict)
                    if (error.Value == cs(1126))
                        retrying.Add(error.Key);

                foreach (string key in retrying)
                    eDict.Remove(key);

                if (retrying.Count > 0)
                    onConsole?.Invoke(cs(1127));
            }

            return base.handleApplyConfigurationItemsReturn();
        }

        #endregion

        #region Errors

        /// <summary>
        /// Each of these helpers writes its specific error into eDict through CPLLCIO, for the
        /// current apply pass to return.
        /// </summary>
        protected void invalidIPAddress()
        {
            onConsole?.Invoke(cs(1128));
            CPLLCIO.invalidIPAddress(eDict, Config);
        }

        protected void invalidUsernamePassword()
        {
            onConsole?.Invoke(cs(1129));
            CPLLCIO.invalidUsernamePassword(eDict, Config);
        }

        protected void invalidToken()
        {
            onConsole?.Invoke(cs(1130));
            CPLLCIO.invalidToken(eDict, Config);
        }

        protected void invalidURL()
        {
            onConsole?.Invoke(cs(1131));
            CPLLCIO.invalidURL(eDict, Config);
        }

        #endregion
    }
}
