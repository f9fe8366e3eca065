/*
 * Connects a relay device to a driver entity held by an ICPLLCOwner and presents it as a sensor.
 * Link builds the owner's property table and actions from the sensor kind and from the
 * capabilities the device reports, publishes the definition and starts polling. Update then writes
 * availability, the active state and each reading into those properties in one batched update, and
 * only while the owner is licensed. The active state follows the device's isOn unless the force
 * actions have set a value. The set-state actions write isOn on the device instead. Update and the
 * actions read properties that Link creates, so Link must run before them, and hasForce and
 * hasSetState must be set before Link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
  public class CPLLCSDKDeviceSensor : ICPLLCDevice
  {
    public Action<String> onConsole
    {
      // `??` binds tighter than `?:`, so this reads as (isTesting ?? true) ? _onConsole : null.
      // With no owner, the delegate is still returned. With an owner that is not testing, every
      // `onConsole?.Invoke` in this class does nothing, even when a delegate was assigned.
      get => Owner()?.isTesting ?? true ? _onConsole : null;
      set => _onConsole = value;
    } // end onConsole

    /// <summary>
    /// Backing delegate. It is stored as given and is only exposed through the onConsole getter's
    /// testing check.
    /// </summary>
    Action<String> _onConsole;
    /// <summary>
    /// Receives a message and the caught exception from Link, establishAttributes,
    /// handleInitialization and Update, because those methods catch exceptions instead of letting
    /// them propagate.
    /// </summary>
    public Action<String, Exception> onException;
    /// <summary>
    /// Raised after each change to Forced. A null argument means the force was released and State
    /// follows the device again.
    /// </summary>
    public Action<Boolean?> onForceChanged;

    /// <summary>
    /// Fixed in the constructor. It chooses the state property name, which force actions are added
    /// and whether the set-state actions and the active-timeout property exist.
    /// </summary>
    public SOLNOTECSensorKind Kind { get; private set; }

    /// <summary>
    /// Link reads this flag and the next one only once, so changing them after Link adds or removes
    /// no actions.
    /// </summary>
    public Boolean hasForce { get; set; }
    public Boolean hasSetState { get; set; }

    /// <summary>
    /// Null means not forced. A value overrides RelayDevice().isOn in State until Deactivate clears
    /// it.
    /// </summary>
    public Boolean? Forced { get; private set; }

    /* ** ** ** ** ** ** ** ** ** ** ** ** ** *
     *
     *  Implementation
     *
     * ** ** ** ** ** ** ** ** ** ** ** ** ** */

    #region Implementation

    SOLNOTECRelayDevice _relayDevice;
    /// <summary>
    /// The device can be any SOLNOTECRelayDevice. Readings are handled only when it is also a
    /// SOLNOTECSensorDevice.
    /// </summary>
    internal SOLNOTECRelayDevice RelayDevice() => _relayDevice;
    internal void RelayDevice(SOLNOTECRelayDevice value) => _relayDevice = value;

    ICPLLCOwner _owner;
    internal ICPLLCOwner Owner() => _owner;
    internal void Owner(ICPLLCOwner value) => _owner = value;

    CPLLCSDKDeviceSettings _settings;
    internal CPLLCSDKDeviceSettings DeviceSettings() => _settings;
    internal void DeviceSettings(CPLLCSDKDeviceSettings value) => _settings = value;

    public CPLLCSDKDeviceSensor(ICPLLCOwner owner,
                                SOLNOTECRelayDevice device,
                                SOLNOTECSensorKind kind)
    {
      Owner(owner);
      // The settings object comes from the owner, so changes made here, such as hasUi below, apply
      // to the owner's settings.
      DeviceSettings(owner.Settings);
      RelayDevice(device);
      Kind = kind;
      DeviceSettings().hasUi = false; // use our own UI elements
    } // end constructor

    /// <summary>
    /// Only the name, range, values, units and unitsFrom vary. All other constructor arguments are
    /// the same fixed values for every property this class creates.
    /// </summary>
    SOLNOTECProperty<T> newProperty<T>(String name, String range = null, String values = null, String units = null, String unitsFrom = null)
    {
      return new SOLNOTECProperty<T>(Owner(), name, range, values, units, null, false, true, false, null, null, unitsFrom, null, null);
    } // end newProperty()

    #endregion // Implementation

    /* ** ** ** ** ** ** ** ** ** ** ** ** ** *
     *
     *  Device-specific
     *
     * ** ** ** ** ** ** ** ** ** ** ** ** ** */

    public void Link()
    {
      // PUBLIC
      onConsole?.Invoke(String.Format(Strings.LINK_2, Strings.SENSOR, RelayDevice().Name, Kind));
      // Any failure while building properties or actions is passed to onException, which leaves
      // the remaining steps of Link undone.
      try
      {
        // Created without a value here. Update and licenseStateChanged later write availability
        // into it, and isEnabled reads it.
        Owner().Properties[Strings.NA] = newProperty<Boolean>(Strings.NA);
        var linked = newProperty<Boolean>(Strings.L1950168659_50883325425);
        // The Strings.L1950168659_50883325425 property is set true once at link time, and no other
        // method writes it.
        linked.Value = true;
        Owner().Properties[Strings.L1950168659_50883325425] = linked;
        // Kind none gets no state property, and Update checks for none before writing one.
        if (Kind != SOLNOTECSensorKind.none)
          Owner().Properties[kindPropertyName()] = newProperty<Boolean>(kindPropertyName());
        if (hasForce)
          ensureForceActions();
        if (hasSetState)
          ensureSetStateActions();
        // Plain relay devices skip all reading properties.
        if (RelayDevice() is SOLNOTECSensorDevice device)
          establishReadings(device);
        // Raised after every property and action has been added, so the published definition
        // includes them. Update follows so the new properties get values at once.
        Owner().Entity.RaiseDefinitionChangedEvent();
        Update();
        Owner().startPolling(); // always
      } // end try
      catch (Exception e)
      {
        onException?.Invoke(Strings.DEVICE_2 + RelayDevice().Name + Strings.COULD_NOT_BE_LINKED, e);
      } // end catch
    } // end Link()

    /// <summary>
    /// Availability is shown only when the license state and device availability are both true. For
    /// example, licensed but unavailable gives false, which also makes isEnabled refuse the force
    /// and set-state actions.
    /// </summary>
    public void licenseStateChanged(Boolean state)
    {
      ((SOLNOTECProperty<Boolean>) Owner().Properties[Strings.NA]).Value = state && RelayDevice().isAvailable;
    } // licenseStateChanged()

    public void RetrieveAttributes()
    {
      // PUBLIC
      onConsole?.Invoke(Strings.DEVICE_2 + RelayDevice().Name + Strings.HAS_NO_ATTRIBUTES);
    } // end RetrieveAttributes()

    public void Dispose()
    {
      // PUBLIC
      Owner().stopPolling();
    } // end Dispose()

    /// <summary>
    /// Both contactClosure and any kind not listed map to CONTACTCLOSURE. Callers check for none
    /// before calling, so none never reaches this switch.
    /// </summary>
    String kindPropertyName()
    {
      switch (Kind)
      {
        case SOLNOTECSensorKind.occupancy: return Strings.OCCUPANCY;
        case SOLNOTECSensorKind.water: return Strings.WATER;
        case SOLNOTECSensorKind.proximity: return Strings.PROXIMITY;
        default: return Strings.CONTACTCLOSURE;
      } // end switch
    } // end kindPropertyName()

    /// <summary>
    /// Creates one property per capability the device reports. updateReadings assumes the same
    /// flags and casts to the same value types, so a type changed here must also be changed there.
    /// </summary>
    void establishReadings(SOLNOTECSensorDevice device)
    {
      onConsole?.Invoke(String.Format(Strings.ES_3, Strings.SENSOR, RelayDevice().Name, device.hasTemperature, device.hasHumidity, device.hasLightLevel, device.hasPressure, device.airQuality.isPresent, device.powerMeter.isPresent));
      if (device.hasTemperature)
      {
        // The scale property is created first, and the temperature property names it through
        // unitsFrom.
        Owner().Properties[Strings.ADDSENSORTEMPERATURESCALE] = newProperty<TemperatureScaleUnits>(Strings.ADDSENSORTEMPERATURESCALE);
        Owner().Properties[Strings.ADDSENSORTEMPERATURE] = newProperty<Double>(Strings.ADDSENSORTEMPERATURE, unitsFrom: Strings.ADDSENSORTEMPERATURESCALE);
      }
      if (device.hasHumidity)
      {
        Owner().Properties[Strings.ADDSENSORHUMIDITY] = newProperty<Int64>(Strings.ADDSENSORHUMIDITY, units: Strings.PTC);
      }
      if (device.hasAbsoluteHumidity)
      {
        Owner().Properties[Strings.ADDSENSORABSOLUTEHUMIDITY] = newProperty<Double>(Strings.ADDSENSORABSOLUTEHUMIDITY, units: Strings.GRAM_SLASH_MGREATER_THAN);
      }
      if (device.hasLightLevel)
      {
        // The range property's value is computed once from the device at link time. The level
        // property names it as its range argument.
        var lightRange = newProperty<DriverEntityValueRange>(Strings.ADDSENSORLIGHTLEVELRANGE, units: Strings.CLX);
        lightRange.Value = ScaleRange(device.lightLevelRange);
        Owner().Properties[Strings.ADDSENSORLIGHTLEVELRANGE] = lightRange;
        Owner().Properties[Strings.ADDSENSORLIGHTLEVEL] = newProperty<Int64>(Strings.ADDSENSORLIGHTLEVEL, Strings.ADDSENSORLIGHTLEVELRANGE, units: Strings.CLX);
      }
      if (device.hasRelativeLight)
      {
        Owner().Properties[Strings.ADDSENSORRELATIVELIGHT] = newProperty<Double>(Strings.ADDSENSORRELATIVELIGHT);
      }
      if (device.hasLightColorTemperature)
      {
        var colorRange = newProperty<DriverEntityValueRange>(Strings.ADDSENSORLIGHTCOLORTEMPERATURERANGE, units: Strings.KELVIN);
        colorRange.Value = ScaleRange(device.colorTemperatureRange);
        Owner().Properties[Strings.ADDSENSORLIGHTCOLORTEMPERATURERANGE] = colorRange;
        Owner().Properties[Strings.ADDSENSORLIGHTCOLORTEMPERATURE] = newProperty<Int64>(Strings.ADDSENSORLIGHTCOLORTEMPERATURE, Strings.ADDSENSORLIGHTCOLORTEMPERATURERANGE, units: Strings.KELVIN);
      }
      if (device.hasPressure)
      {
        Owner().Properties[Strings.ADDSENSORPRESSUREUNITS] = newProperty<String>(Strings.ADDSENSORPRESSUREUNITS);
        Owner().Properties[Strings.ADDSENSORPRESSURE] = newProperty<Double>(Strings.ADDSENSORPRESSURE, unitsFrom: Strings.ADDSENSORPRESSUREUNITS);
      }
      if (device.hasInternalPhotosensor)
      {
        Owner().Properties[Strings.ADDSENSORINTERNALPHOTOSENSOR] = newProperty<Int64>(Strings.ADDSENSORINTERNALPHOTOSENSOR);
      }
      if (device.hasExternalPhotosensor)
      {
        Owner().Properties[Strings.ADDSENSOREXTERNALPHOTOSENSOR] = newProperty<Int64>(Strings.ADDSENSOREXTERNALPHOTOSENSOR);
      }
      // Only occupancy sensors get this property, even when another kind reports a timeout.
      // updateReadings therefore checks for the key instead of the flag.
      if (Kind == SOLNOTECSensorKind.occupancy && device.hasActiveTimeout)
      {
        Owner().Properties[Strings.SENSORACTIVETIMEOUT] = newProperty<Int64>(Strings.SENSORACTIVETIMEOUT, units: Strings.SECONDS);
      }
      var airQuality = device.airQuality;
      if (airQuality.hasIndex)
      {
        Owner().Properties[Strings.ADDSENSORAIRQUALITYINDEX] = newProperty<Int64>(Strings.ADDSENSORAIRQUALITYINDEX);
      }
      if (airQuality.hasVoc)
      {
        Owner().Properties[Strings.ADDSENSORVOCINDEX] = newProperty<Int64>(Strings.ADDSENSORVOCINDEX, units: Strings.INDEX);
      }
      if (airQuality.hasCarbonDioxide)
      {
        Owner().Properties[Strings.ADDSENSORCARBONDIOXIDE] = newProperty<Int64>(Strings.ADDSENSORCARBONDIOXIDE, units: Strings.INDEX);
      }
      if (airQuality.hasCarbonMonoxide)
      {
        Owner().Properties[Strings.ADDSENSORCARBONMONOXIDE] = newProperty<Int64>(Strings.ADDSENSORCARBONMONOXIDE, units: Strings.INDEX);
      }
      if (airQuality.hasRadon)
      {
        Owner().Properties[Strings.ADDSENSORRADON] = newProperty<Int64>(Strings.ADDSENSORRADON, units: Strings.BQ_SLASH_M2);
      }
      if (airQuality.hasPm10)
      {
        Owner().Properties[Strings.ADDSENSORPM10] = newProperty<Int64>(Strings.ADDSENSORPM10, units: Strings.UG_SLASH_M3);
      }
      if (airQuality.hasPm2p5)
      {
        Owner().Properties[Strings.ADDSENSORPM2P5] = newProperty<Int64>(Strings.ADDSENSORPM2P5, units: Strings.UG_SLASH_M3);
      }
      // Each supported warning becomes an available value whose key and label are the same text.
      // The active-alerts property lists its allowed values by naming the alerts property.
      if (airQuality.supportedWarnings.Count > 0)
      {
        var availableWarnings = new List<DriverEntityAvailableValue>();
        foreach (var warn in airQuality.supportedWarnings)
        {
          availableWarnings.Add(CPLLCIO.CreateAvailableValue(warn, warn));
        } // end foreach
        var alerts = newProperty<IEnumerable<DriverEntityAvailableValue>>(Strings.ADDSENSORAIRQUALITYALERTS);
        alerts.Value = availableWarnings;
        Owner().Properties[Strings.ADDSENSORAIRQUALITYALERTS] = alerts;
        Owner().Properties[Strings.ADDSENSORAIRQUALITYACTIVEALERTS] = newProperty<List<String>>(Strings.ADDSENSORAIRQUALITYACTIVEALERTS, values: Strings.ADDSENSORAIRQUALITYALERTS);
      }
      establishPowerMeter(device);
    } // end establishReadings()

    /// <summary>
    /// Adds power-meter properties with fixed units. It also adds a reset action only when the
    /// meter is present and can reset energy.
    /// </summary>
    void establishPowerMeter(SOLNOTECSensorDevice device)
    {
      SOLNOTECPowerMeter powerMeter = device.powerMeter;
      onConsole?.Invoke(String.Format(Strings.ES_331, Strings.SENSOR, RelayDevice().Name, powerMeter.hasVoltage, powerMeter.hasAmperage, powerMeter.hasPower, powerMeter.hasEnergy, powerMeter.hasFrequency, powerMeter.canResetEnergy));
      if (powerMeter.hasVoltage)
      {
        Owner().Properties[Strings.ADDSENSORPMVOLTAGE] = newProperty<Double>(Strings.ADDSENSORPMVOLTAGE, units: Strings.VOLT);
      }
      if (powerMeter.hasAmperage)
      {
        Owner().Properties[Strings.ADDSENSORPMAMPERAGE] = newProperty<Double>(Strings.ADDSENSORPMAMPERAGE, units: Strings.AMPER);
      }
      if (powerMeter.hasPower)
      {
        Owner().Properties[Strings.ADDSENSORPMPOWER] = newProperty<Double>(Strings.ADDSENSORPMPOWER, units: Strings.WATTS);
      }
      if (powerMeter.hasEnergy)
      {
        Owner().Properties[Strings.ADDSENSORPMENERGY] = newProperty<Double>(Strings.ADDSENSORPMENERGY, units: Strings.AMPER_SECOND);
      }
      if (powerMeter.hasFrequency)
      {
        Owner().Properties[Strings.ADDSENSORPMFREQUENCY] = newProperty<Double>(Strings.ADDSENSORPMFREQUENCY, units: Strings.HERTZ);
      }
      if (powerMeter.isPresent && powerMeter.canResetEnergy)
      {
        // The lambda ignores the action name and parameters and always resets energy followed by a
        // refresh.
        SOLNOTECAction.UI(Owner(), Strings.RESETENERGY).onExecuted += (name, parms) => ResetPowerMeterEnergy(); // end lambda
      }
    } // end establishPowerMeter()

    /// <summary>
    /// Casting to Int64 truncates toward zero: min 0.5 and max 1000.9 become 0 and 1000. A step of
    /// zero or less becomes 1 before the cast.
    /// </summary>
    static DriverEntityValueRange ScaleRange(SOLNOTECRange range)
    {
      return new DriverEntityValueRange((Int64) range.min, // LOSSY CONVERSION
                                        (Int64) range.max,
                                        (Int64) (range.step > 0 ? range.step : 1)); // PRECAUTION
    } // end ScaleRange

    /// <summary>
    /// Writes current device values into the properties that establishReadings created under the
    /// same capability flags. A flag that changes between link and update would make an indexer or
    /// cast here fail, which Update reports through onException.
    /// </summary>
    void updateReadings(SOLNOTECSensorDevice device)
    {
      if (device.hasTemperature)
      {
        ((SOLNOTECProperty<TemperatureScaleUnits>)Owner().Properties[Strings.ADDSENSORTEMPERATURESCALE]).Value = device.isCelsius ? TemperatureScaleUnits.celsius : TemperatureScaleUnits.fahrenheit;
        ((SOLNOTECProperty<Double>)Owner().Properties[Strings.ADDSENSORTEMPERATURE]).Value = device.temperature;
      }
      // Clamped to 0–100, so a reported 104 becomes 100 and -3 becomes 0.
      if (device.hasHumidity)
      {
        ((SOLNOTECProperty<Int64>)Owner().Properties[Strings.ADDSENSORHUMIDITY]).Value = Math.Max(0, Math.Min(100, device.humidity));
      }
      if (device.hasAbsoluteHumidity)
      {
        ((SOLNOTECProperty<Double>)Owner().Properties[Strings.ADDSENSORABSOLUTEHUMIDITY]).Value = device.absoluteHumidity;
      }
      if (device.hasLightLevel)
      {
        ((SOLNOTECProperty<Int64>)Owner().Properties[Strings.ADDSENSORLIGHTLEVEL]).Value = device.lightLevel;
      }
      // Clamped to 0–1, so 1.2 becomes 1.
      if (device.hasRelativeLight)
      {
        ((SOLNOTECProperty<Double>)Owner().Properties[Strings.ADDSENSORRELATIVELIGHT]).Value = Math.Max(0, Math.Min(1, device.relativeLight));
      }
      if (device.hasLightColorTemperature)
      {
        ((SOLNOTECProperty<Int64>)Owner().Properties[Strings.ADDSENSORLIGHTCOLORTEMPERATURE]).Value = device.lightColorTemperature;
      }
      // A null unit text is stored as an empty string, so the units property never holds null.
      if (device.hasPressure)
      {
        ((SOLNOTECProperty<String>)Owner().Properties[Strings.ADDSENSORPRESSUREUNITS]).Value = device.pressureUnits ?? String.Empty;
        ((SOLNOTECProperty<Double>)Owner().Properties[Strings.ADDSENSORPRESSURE]).Value = device.pressure;
      }
      if (device.hasInternalPhotosensor)
      {
        ((SOLNOTECProperty<Int64>)Owner().Properties[Strings.ADDSENSORINTERNALPHOTOSENSOR]).Value = device.internalPhotosensor;
      }
      if (device.hasExternalPhotosensor)
      {
        ((SOLNOTECProperty<Int64>)Owner().Properties[Strings.ADDSENSOREXTERNALPHOTOSENSOR]).Value = device.externalPhotosensor;
      }
      // The key check is used instead of hasActiveTimeout because the property exists only for
      // occupancy sensors.
      if (Owner().Properties.ContainsKey(Strings.SENSORACTIVETIMEOUT))
      {
        ((SOLNOTECProperty<Int64>)Owner().Properties[Strings.SENSORACTIVETIMEOUT]).Value = device.activeTimeout;
      }
      var airQuality = device.airQuality;
      if (airQuality.hasIndex)
      {
        ((SOLNOTECProperty<Int64>)Owner().Properties[Strings.ADDSENSORAIRQUALITYINDEX]).Value = airQuality.index;
      }
      if (airQuality.hasVoc)
      {
        ((SOLNOTECProperty<Int64>)Owner().Properties[Strings.ADDSENSORVOCINDEX]).Value = airQuality.voc;
      }
      if (airQuality.hasCarbonDioxide)
      {
        ((SOLNOTECProperty<Int64>)Owner().Properties[Strings.ADDSENSORCARBONDIOXIDE]).Value = airQuality.carbonDioxide;
      }
      if (airQuality.hasCarbonMonoxide)
      {
        ((SOLNOTECProperty<Int64>)Owner().Properties[Strings.ADDSENSORCARBONMONOXIDE]).Value = airQuality.carbonMonoxide;
      }
      if (airQuality.hasRadon)
      {
        ((SOLNOTECProperty<Int64>)Owner().Properties[Strings.ADDSENSORRADON]).Value = airQuality.radon;
      }
      if (airQuality.hasPm10)
      {
        ((SOLNOTECProperty<Int64>)Owner().Properties[Strings.ADDSENSORPM10]).Value = airQuality.pm10;
      }
      if (airQuality.hasPm2p5)
      {
        ((SOLNOTECProperty<Int64>)Owner().Properties[Strings.ADDSENSORPM2P5]).Value = airQuality.pm2p5;
      }
      // Present only when warnings were supported at link time. A new list is assigned, so the
      // property does not share the device's collection.
      if (Owner().Properties.ContainsKey(Strings.ADDSENSORAIRQUALITYACTIVEALERTS))
      {
        ((SOLNOTECProperty<List<String>>)Owner().Properties[Strings.ADDSENSORAIRQUALITYACTIVEALERTS]).Value = new List<String>(airQuality.activeWarnings);
      }
      SOLNOTECPowerMeter powerMeter = device.powerMeter;
      if (powerMeter.hasVoltage)
      {
        ((SOLNOTECProperty<Double>)Owner().Properties[Strings.ADDSENSORPMVOLTAGE]).Value = powerMeter.voltage;
      }
      if (powerMeter.hasAmperage)
      {
        ((SOLNOTECProperty<Double>)Owner().Properties[Strings.ADDSENSORPMAMPERAGE]).Value = powerMeter.amperage;
      }
      if (powerMeter.hasPower)
      {
        ((SOLNOTECProperty<Double>)Owner().Properties[Strings.ADDSENSORPMPOWER]).Value = powerMeter.power;
      }
      if (powerMeter.hasEnergy)
      {
        ((SOLNOTECProperty<Double>)Owner().Properties[Strings.ADDSENSORPMENERGY]).Value = powerMeter.energy;
      }
      if (powerMeter.hasFrequency)
      {
        ((SOLNOTECProperty<Double>)Owner().Properties[Strings.ADDSENSORPMFREQUENCY]).Value = powerMeter.frequency;
      }
    } // end updateReadings()

    /// <summary>
    /// Only contactClosure and occupancy sensors get force actions. Any other kind falls through
    /// the switch and adds none.
    /// </summary>
    void ensureForceActions()
    {
      onConsole?.Invoke(String.Format(Strings.ENSUREACTIONS_3, Strings.ACTIONS, RelayDevice().Name, Kind));
      switch (Kind)
      {
        case SOLNOTECSensorKind.contactClosure:
          SOLNOTECAction.UI(Owner(), Strings.ACTIVATE).onExecuted += onActivate; // standard
          SOLNOTECAction.UI(Owner(), Strings.SETACTIVE).onExecuted += onActive; // standard
          SOLNOTECAction.UI(Owner(), Strings.SETINACTIVE).onExecuted += onInactive; // standard
          break;
        case SOLNOTECSensorKind.occupancy:
          SOLNOTECAction.UI(Owner(), Strings.ACTIVATEOCCUPANCY).onExecuted += onActivateOccupancy; // occupancy
          SOLNOTECAction.UI(Owner(), Strings.SETACTIVEOCCUPANCY).onExecuted += onActiveOccupancy; // occupancy
          SOLNOTECAction.UI(Owner(), Strings.ACTIVATENOTOCCUPANCY).onExecuted += onActivateNotOccupancy; // occupancy
          SOLNOTECAction.UI(Owner(), Strings.SETNOTACTIVEOCCUPANCY).onExecuted += onNotActiveOccupancy; // occupancy
          break;
      } // end switch
    } // end ensureForceActions()

    /// <summary>
    /// Relies on Link having stored the Strings.NA property, so force and set-state requests before
    /// Link cannot pass this check.
    /// </summary>
    Boolean isEnabled()
    {
      return Owner().isLicensed && ((SOLNOTECProperty<Boolean>) Owner().Properties[Strings.NA]).Value;
    } // end isEnabled()

    /// <summary>
    /// Forces State to val whatever the device reports. Both true and false are forces, and only
    /// Deactivate releases them.
    /// </summary>
    void Activate(Boolean val)
    {
      onConsole?.Invoke(String.Format(Strings.ACTIVATE_4, Strings.SENSOR, RelayDevice().Name, val, Owner().isLicensed));
      if (!isEnabled()) // guard
        return;
      Forced = val; // not null
      onForceChanged?.Invoke(Forced);
      Update();
    } // end Activate()

    /// <summary>
    /// A null val releases any force. A given val releases only a matching force: with Forced true,
    /// Deactivate(false) returns early and the force stays.
    /// </summary>
    void Deactivate(Boolean? val)
    {
      onConsole?.Invoke(String.Format(Strings.ACTIVATE_42, Strings.SENSOR, RelayDevice().Name, val, Forced, Owner().isLicensed));
      if (!isEnabled() || !Forced.HasValue) // guard
        return;
      if (val.HasValue && val != Forced) // guard
        return;
      Forced = null; // reset
      onForceChanged?.Invoke(Forced);
      Update();
    } // end Deactivate()

    /// <summary>
    /// Kind none gets no set-state actions. Any earlier actions under the two names are removed
    /// before they are added again with their handlers.
    /// </summary>
    void ensureSetStateActions()
    {
      onConsole?.Invoke(String.Format(Strings.ENSUREACTIONS, Strings.ACTIONS, RelayDevice().Name, Kind));
      if (Kind == SOLNOTECSensorKind.none) // guard
        return;
      SOLNOTECAction.Remove(Owner(), Strings.SET__);
      SOLNOTECAction.Remove(Owner(), Strings.SET__A);
      SOLNOTECAction.SQ(Owner(), Strings.SET__, Strings.READINGS__ACTIVE).onExecuted += onSetStateActivated; // standard
      SOLNOTECAction.SQ(Owner(), Strings.SET__A, Strings.READINGS__INACTIVE).onExecuted += onSetStateNotActive; // standard
    } // end ensureSetStateActions()

    /// <summary>
    /// Writes isOn on the device itself. While Forced holds a value, State still reports the force,
    /// so the change shows only after the force is released.
    /// </summary>
    void SetState(Boolean val)
    {
      onConsole?.Invoke(String.Format(Strings.SETSTATE_4, Strings.SENSOR, RelayDevice().Name, val, Forced, Owner().isLicensed));
      if (!isEnabled()) // guard
        return;
      RelayDevice().isOn = val;
      Update();
    } // end SetState()

    /// <summary>
    /// Update runs afterwards so the energy property is refreshed at once instead of waiting for
    /// the next poll.
    /// </summary>
    void ResetPowerMeterEnergy()
    {
      RelayDevice()?.RunAction(Strings.RESETENERGY);
      Update();
    } // end ResetPowerMeterEnergy()

    /* ** ** ** ** ** ** ** ** ** ** ** ** ** *
     *
     *  Standard
     *
     * ** ** ** ** ** ** ** ** ** ** ** ** ** */

    #region Standard

    public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
    {
      try
      {
        // Devices without polling get no extended attributes, and func is never passed on.
        if (!RelayDevice().hasPolling)
          return;
        onConsole?.Invoke(String.Format(Strings.ESTABLISHATTRIBUTES_4, Strings.SENSOR, RelayDevice().Name, Owner().isTesting, RelayDevice().Model, RelayDevice().ID, Owner()));
        // beginExtension and endExtension bracket the polling steps, and endExtension receives the
        // configuration callback.
        Owner().beginExtension(false, false);
        Owner().nd.addStep(Strings.POLLBODY);
        Owner().nd.addPolling(RelayDevice(), false);
        Owner().endExtension(func);
      } // end try
      catch (Exception e)
      {
        onException?.Invoke(Strings.DEVICE_2 + RelayDevice().Name + Strings.HAS_NO_EXTENDED_ATTRIBUTES, e);
      } // end catch
    } // end establishAttributes()

    /// <summary>
    /// Only logs. The actions are created in Link through ensureForceActions, ensureSetStateActions
    /// and establishPowerMeter.
    /// </summary>
    public void establishActions()
    {
      // definitions moved to .Link()
      onConsole?.Invoke(Strings.DEVICE_2 + RelayDevice().Name + Strings.WILL_NOT_HAVE_ANY_EXTENDED_ACTIONS);
    } // end establishActions()

    /// <summary>
    /// Removes any SENSORACTIVE and SENSORINACTIVE events from the owner, so the sensor exposes
    /// neither.
    /// </summary>
    public void establishEvents()
    {
      onConsole?.Invoke(Strings.DEVICE_2 + RelayDevice().Name + Strings.WILL_NOT_HAVE_ANY_EXTENDED_EVENTS);
      SOLNOTECEvent.Remove(Owner(), Strings.SENSORACTIVE);
      SOLNOTECEvent.Remove(Owner(), Strings.SENSORINACTIVE);
    } // end establishEvents()

    public void handleInitialization()
    {
      try
      {
        onConsole?.Invoke(Strings.DEVICE_2 + RelayDevice().Name + Strings.IS_INITIALIZED);
        // Polling is started here as well as at the end of Link.
        Owner().startPolling(); // always
      } // end try
      catch (Exception e)
      {
        onException?.Invoke(Strings.DEVICE_2 + RelayDevice().Name + Strings.IS_INITIALIZED, e);
      } // end catch
    } // end handleInitialization()

    // use a calculated property to push the Active state through Update()
    public Boolean State
    {
      // The force wins over the device. With Forced null and isOn true, State is true; with Forced
      // false, it is false whatever isOn is.
      get => Forced ?? RelayDevice().isOn;
    } // end State

    /// <summary>
    /// The path that every action, reset and link step takes to publish values. When the owner is
    /// unlicensed, nothing is written and all properties keep their last values.
    /// </summary>
    public void Update()
    {
      onConsole?.Invoke(String.Format(Strings.UPDATE_6, Strings.SENSOR, RelayDevice().Name, Kind, Owner().isLicensed, RelayDevice().isOn, Forced, RelayDevice().isAvailable));
      if (!Owner().isLicensed) // guard
        return;
      try
      {
        // Every property write below is grouped into one batched update. Leaving the using block,
        // including the early return, ends the batch.
        using (Owner().Entity.PropertyChangeTracker.StartBatchedUpdate(false))
        {
          ((SOLNOTECProperty<Boolean>) Owner().Properties[Strings.NA]).Value = RelayDevice().isAvailable;
          // Availability is written before this check, so an unavailable device still publishes
          // false. The state and readings then keep their previous values.
          if (!RelayDevice().isAvailable) // guard
            return;
          if (Kind != SOLNOTECSensorKind.none) // guard
            ((SOLNOTECProperty<Boolean>) Owner().Properties[kindPropertyName()]).Value = State;
          if (RelayDevice() is SOLNOTECSensorDevice device)
            updateReadings(device);
        } // end using
      } // end try
      catch (Exception e)
      {
        onException?.Invoke(Strings.DEVICE_2 + RelayDevice().Name + Strings.COULD_NOT_BE_UPDATED, e);
      } // end catch
    } // end Update()

    /// <summary>
    /// Force handlers map each action to a fixed Activate or Deactivate argument and ignore the
    /// name and parameters. Activate(true) forces active.
    /// </summary>
    void onActivate(String name, IDictionary<String, DriverEntityValue> parms)
    {
      Activate(true); // standard
    } // end onActivate()

    /// <summary>
    /// Forces inactive by calling Activate(false). The force stays until a Deactivate call releases
    /// it.
    /// </summary>
    void onActive(String name, IDictionary<String, DriverEntityValue> parms)
    {
      Activate(false); // standard
    } // end onActive()

    void onInactive(String name, IDictionary<String, DriverEntityValue> parms)
    {
      // Passes null, so any force is released whatever its value.
      Deactivate(default(Boolean?)); // standard
    } // onInactive()

    void onActivateOccupancy(String name, IDictionary<String, DriverEntityValue> parms)
    {
      Activate(true); // occupancy
    } // end onActivateOccupancy()

    /// <summary>
    /// Releases the force only if it currently forces active. A force to inactive is left in place.
    /// </summary>
    void onActiveOccupancy(String name, IDictionary<String, DriverEntityValue> parms)
    {
      Deactivate(true); // occupancy
    } // end onActiveOccupancy()

    void onActivateNotOccupancy(String name, IDictionary<String, DriverEntityValue> parms)
    {
      Activate(false); // occupancy
    } // end onActivateNotOccupancy()

    /// <summary>
    /// Releases the force only if it currently forces inactive.
    /// </summary>
    void onNotActiveOccupancy(String name, IDictionary<String, DriverEntityValue> parms)
    {
      Deactivate(false); // occupancy
    } // end onNotActiveOccupancy()

    /// <summary>
    /// Set-state handlers change the device's own isOn through SetState and do not touch Forced.
    /// </summary>
    void onSetStateActivated(String name, IDictionary<String, DriverEntityValue> parms)
    {
      SetState(true);
    } // end onSetStateActivated()

    void onSetStateNotActive(String name, IDictionary<String, DriverEntityValue> parms)
    {
      SetState(false);
    } // end onSetStateNotActive()

    #endregion // Standard
  } // end CPLLCSDKDeviceSensor
}
