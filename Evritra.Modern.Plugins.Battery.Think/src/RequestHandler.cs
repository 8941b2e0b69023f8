using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Modern.Contracts.Battery.Common;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Utilities.Services;
using Native;
using Evritra.Modern.Portable.Battery;
using Evritra.Modern.Contracts.SystemInformation.BatteryInformation;
using Evritra.Modern.Contracts.SystemManagement.BatteryManagement;
using ChargeStatus = Evritra.Modern.Contracts.SystemManagement.BatteryManagement.ChargeStatus;

namespace Evritra.Modern.Plugins.Battery.Think
{
    public class RequestHandler
    {
        /// <summary>
        /// Created once per handler instance and shared by every method here; all slot queries,
        /// threshold writes and gauge reset result reads go through it.
        /// </summary>
        private BatteryInterface mBatteryInterface;
        /// <summary>
        /// Loops run inclusively from START_BATT_NO to MAX_BATT_NO, so every scan visits slot 1 and
        /// then slot 2.
        /// </summary>
        private const int START_BATT_NO = 1;
        private const int MAX_BATT_NO = 2;
        /// <summary>
        /// A named mutex is system-wide, so it serializes battery reads across every process that
        /// opens the same name, not only across instances of this class. It is created unowned.
        /// </summary>
        private static Mutex myMutex = new Mutex(false, "{B0854702-925C-484E-8E54-E63C4291810E}");

        public RequestHandler()
        {
            mBatteryInterface = new BatteryInterface();
        }
        /// <summary>
        /// Reports BatteryInformation as supported without touching the hardware.
        /// </summary>
        public Task<BrokerResponseTask> GetCapabilitiesForBatteryInformation(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            CapabilityResponse capabilityList = new CapabilityResponse();

            //All Battery plugin support default
            capabilityList.CapabilityList.Add(new Capability() { Key = "BatteryInformation", Value = true.ToString() });                      

            return GetCapabilitiesCommon(request,intermediateResponseFunction, cancellationToken,capabilityList, "1.0.0.0");
        }
        /// <summary>
        /// Always reports status, remaining minutes and health. BatteryReset and
        /// BatteryChargeThreshold are added only when at least one slot reports that capability.
        /// </summary>
        public Task<BrokerResponseTask> GetCapabilitiesForBatteryManagement(ContractRequest request,
            Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            CapabilityResponse capabilityList = new CapabilityResponse();

            //All Battery plugin support default for Battery information
            capabilityList.CapabilityList.Add(new Capability() { Key = "BatteryStatus", Value = true.ToString() });
            capabilityList.CapabilityList.Add(new Capability() { Key = "BatteryRemainingMins", Value = true.ToString() });
            capabilityList.CapabilityList.Add(new Capability() { Key = "BatteryHealth", Value = true.ToString() });

            //Gauge reset capablity: supported if any battery slot supports it
            for (int batteryNo = START_BATT_NO; batteryNo <= MAX_BATT_NO; batteryNo++)
            {
                // A slot whose query throws counts as not capable, and the scan moves on to the
                // next slot.
                try
                {
                    if (mBatteryInterface.QueryGaugeResetCapability(batteryNo))
                    {
                        capabilityList.CapabilityList.Add(new Capability() { Key = "BatteryReset", Value = true.ToString() });
                        // Stops at the first capable slot, so the key is added once even when both
                        // slots support it.
                        break;
                    }
                }
                catch (Exception ex)
                {
                }
            }

            //Charge Threshold capablity 
            for (int batteryNo = START_BATT_NO; batteryNo <= MAX_BATT_NO; batteryNo++)
            {
                try
                {
                    // Follows the same pattern as the reset scan. The first capable slot adds the
                    // key and ends the scan. Any exception, including a null result from the
                    // query, only moves the scan to the next slot.
                    if (mBatteryInterface.QueryChargeThreshold(batteryNo).IsCapable)
                    {
                        capabilityList.CapabilityList.Add(new Capability() { Key = "BatteryChargeThreshold", Value = true.ToString() });
                        break;
                    }
                }
                catch (Exception ex)
                {
                }
            }

            return GetCapabilitiesCommon(request, intermediateResponseFunction, cancellationToken, capabilityList, "1.0.0.0");
        }

        /// <summary>
        /// Serializes the prepared list into the response. DataType carries the type's full,
        /// namespace-qualified name from typeof(...).ToString().
        /// </summary>
        public Task<BrokerResponseTask> GetCapabilitiesCommon(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken, CapabilityResponse capabilityList, string contractVersion)
        {            
            return CreateBrokerResponse(new ContractResponse()
            {
                ContractVersion = contractVersion,
                Response = new ResponseData()
                {
                    Data = Serializer.Serialize<CapabilityResponse>(capabilityList),
                    DataType = typeof(CapabilityResponse).ToString()
                }
            });
        }
        
        /// <summary>
        /// Returns a task that has already completed, marked 100 percent. Every caller shown here
        /// does all its work before calling this, so no intermediate progress is reported.
        /// </summary>
        public static Task<BrokerResponseTask> CreateBrokerResponse(ContractResponse response)
        {
            return Task.FromResult(new BrokerResponseTask() { IsComplete = true, PercentageComplete = 100, ContractResponse = response });
        }

        /// <summary>
        /// Lists only installed slots. If any query throws, the slots gathered so far are still
        /// serialized and returned.
        /// </summary>
        public Task<BrokerResponseTask> GetBatteryInformation(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            try
            {
                // Blocks with no timeout until the named mutex is free. The finally releases it
                // only after the response has been serialized, so serialization also runs under
                // the lock.
                myMutex.WaitOne();

                BatteryInformationResponse response = new BatteryInformationResponse();

                // For example, if slot 1 is installed and the query for slot 2 throws, the
                // response holds slot 1 only.
                try
                {
                    for (int i = START_BATT_NO; i <= MAX_BATT_NO; i++)
                    {
                        Evritra.Modern.Portable.Battery.Battery battery = mBatteryInterface.QueryBattery(i);
                        if (battery.IsInstalled)
                        {
                            response.BatteryList.Add(ContractConverter.ToBatteryInformation(battery));
                        }
                    }
                }
                catch (Exception ex)
                {
                }

                ContractResponse contractResponse = new ContractResponse()
                {
                    ContractVersion = "1.0.0.0",
                    Response = new ResponseData()
                    {
                        Data = Serializer.Serialize<BatteryInformationResponse>(response),
                        DataType = typeof(BatteryInformationResponse).ToString()
                    }
                };

                return CreateBrokerResponse(contractResponse);
            }
            finally
            {
                myMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Gives status entries and settings, without gauge reset status or thresholds.
        /// </summary>
        public Task<BrokerResponseTask> GetBatteryStatus(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            return GetBatteryMgmtResponseCommon(request, intermediateResponseFunction, cancellationToken, true, false, true );           
        }
       
        /// <summary>
        /// Adds a gauge reset status for each installed slot on top of status and settings.
        /// </summary>
        public Task<BrokerResponseTask> GetBatteryGaugeResetStatus(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            return GetBatteryMgmtResponseCommon(request, intermediateResponseFunction, cancellationToken, true, true, true);
        }

        /// <summary>
        /// Builds a BatteryMgmtResponse under the mutex, and the flags choose which lists are
        /// filled. The AC, invalid-battery and adapter flags are gathered only while status or
        /// reset status is collected. If neither is requested, the settings report the defaults
        /// below.
        /// </summary>
        private Task<BrokerResponseTask> GetBatteryMgmtResponseCommon(ContractRequest request,
            Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken, bool IsStatusIncluded,
            bool IsResetStatusIncluded, bool IsSettingsIncluded, bool IsChargeThresholdIncluded = false)
        {
            try
            {
                myMutex.WaitOne();
                BatteryMgmtResponse response = new BatteryMgmtResponse();
                try
                {
                    //Read settings such as ac power , type etc
                    bool isACAttached = false;
                    // These defaults stand when no installed slot changes them: no AC, a valid
                    // battery, OtherPowerAdapter, and the USB origin flag false.
                    bool isInvalidBattery = false;
                    PowerAdapterType powerAdapter = PowerAdapterType.OtherPowerAdapter;
                    bool isNonEvritraUsbAdapter = false;

                    for (int i = START_BATT_NO; i <= MAX_BATT_NO; i++)
                    {
                        //Read Battery status
                        Evritra.Modern.Portable.Battery.Battery bat = null;
                        // Queries the slot into bat and folds its readings into the shared flags.
                        // The flags are only ever raised and never cleared, so one slot with AC
                        // attached makes IsACAttached true for the whole response.
                        Func<int, bool> setACDetails = delegate(int battno)
                        {
                            bat = mBatteryInterface.QueryBattery(battno);
                            // An empty slot leaves the flags alone, but bat is still set, so the
                            // blocks below see IsInstalled as false and skip the slot.
                            if (!bat.IsInstalled)
                            {
                                return true;
                            }
                            if (bat.SmartBatteryStatus.IsAcAttached.Value)
                            {
                                isACAttached = true;
                            }
                            if (bat.SmartBatteryStatus.Condition.Value.Contains(BatteryCondition.INVALID))
                            {
                                isInvalidBattery = true;
                            }
                            // For example, a slot on a USB source that also reports
                            // CHARGER_PROHIBITED sets PowerAdapterType to UsbPowerAdapter and
                            // IsUsbPowerAdapterFromEvritra to False.
                            if (bat.SmartBatteryStatusEx.ACSourceInfo.Value ==
                                ACSourceInfo.AC_USB_ADAPTOR)
                            {
                                powerAdapter = PowerAdapterType.UsbPowerAdapter;
                                if (bat.SmartBatteryStatus.Condition.Value.Contains(BatteryCondition.CHARGER_PROHIBITED))
                                {
                                    isNonEvritraUsbAdapter = true;
                                }
                            }
                            return true;
                        };

                        if (IsStatusIncluded)
                        {
                            // bat is declared anew on each pass, so whichever block runs first
                            // queries the slot and the second reuses that result. Each slot is
                            // queried at most once per pass.
                            if (bat == null)
                            {
                                setACDetails(i);
                            }
                            if (bat.IsInstalled)
                            {
                                response.BatteryStatusList.Add(ContractConverter.ToBatteryStatus(bat));
                            }
                        }

                        if (IsResetStatusIncluded)
                        {
                            // When status was also included, bat is already set, so the reset
                            // status and the status entry come from the same reading of the slot.
                            if (bat == null)
                            {
                                setACDetails(i);
                            }
                            if (bat.IsInstalled)
                            {
                                // GaugeResetTool reads this slot's reset result through the shared
                                // interface, and the converter pairs that result with the battery
                                // reading.
                                response.BatteryResetStatus.Add(
                                    ContractConverter.ToBatteryResetStatus(
                                        GaugeResetTool.GetBatteryGaugeResetResult(i, mBatteryInterface), bat));
                            }
                        }

                        // Thresholds are queried apart from bat and the installed check, so they
                        // do not affect the shared flags. Only capable slots are listed, tagged
                        // with their slot number. An exception here is not caught per slot and
                        // ends the whole request.
                        if (IsChargeThresholdIncluded)
                        {
                            ChargeThreshold threshold = this.mBatteryInterface.QueryChargeThreshold(i);
                            if (threshold != null)
                            {
                                if (threshold.IsCapable)
                                {
                                    BatteryChargeThreshold batteryThreshold = new BatteryChargeThreshold();
                                    batteryThreshold.IsEnabled = threshold.IsEnabled;
                                    batteryThreshold.Slot = i;
                                    batteryThreshold.StartValue = threshold.StartValue;
                                    batteryThreshold.StopValue = threshold.StopValue;

                                    response.ChargeThresholdList.Add(batteryThreshold);
                                }
                            }                            
                        }
                    }

                    // The Supported-* keys list each enum's values as CSV through EnumToCsv. The
                    // other keys report the gathered flags as True or False strings, or as the
                    // adapter enum name.
                    if (IsSettingsIncluded)
                    {
                        Func<string, string, bool> setSetting = delegate(string key, string val)
                        {
                            response.SettingList.Add(new Setting(key, val));
                            return true;
                        };
                        setSetting("Supported-ChargeStatus",
                            ContractConverter.EnumToCsv(typeof(ChargeStatus)));
                        setSetting("Supported-BatteryResetStates",
                            ContractConverter.EnumToCsv(typeof(BatteryResetState)));
                        setSetting("Supported-BatteryHealth",
                            ContractConverter.EnumToCsv(typeof(BatteryHealth)));
                        setSetting("IsInvalidBattery", isInvalidBattery.ToString());
                        setSetting("IsACAttached", isACAttached.ToString());
                        setSetting("PowerAdapterType", powerAdapter.ToString());
                        // The origin key is only sent when a USB adapter was seen. A
                        // charger-prohibited condition on a USB source marks it as not from
                        // Evritra.
                        if (powerAdapter == PowerAdapterType.UsbPowerAdapter)
                        {
                            setSetting("IsUsbPowerAdapterFromEvritra", (!isNonEvritraUsbAdapter).ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Rethrows with the original stack, and the outer finally still releases the
                    // mutex.
                    throw;
                }

                ContractResponse contractResponse = new ContractResponse()
                {
                    ContractVersion = "1.0.0.0",
                    Response = new ResponseData()
                    {
                        Data = Serializer.Serialize<BatteryMgmtResponse>(response),
                        DataType = typeof(BatteryMgmtResponse).ToString()
                    }
                };

                return CreateBrokerResponse(contractResponse);
            }
            finally
            {
                myMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// The command for each slot comes from the setting keys in the request.
        /// </summary>
        public Task<BrokerResponseTask> StartBatteryGaugeReset(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            return SendBatteryGaugeResetCommand(request, intermediateResponseFunction, cancellationToken, true);
            
        }
        public Task<BrokerResponseTask> StopBatteryGaugeReset(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            return SendBatteryGaugeResetCommand(request, intermediateResponseFunction, cancellationToken, false);
        }
        /// <summary>
        /// Merges the Start and Stop settings into one command per slot, then sends each command.
        /// The response always carries an empty string, whatever the commands did.
        /// </summary>
        public Task<BrokerResponseTask> SendBatteryGaugeResetCommand(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken, bool IsStartCommand)
        {
            var param = Serializer.Deserialize<BatteryMgmtRequest>(request.Command.Parameter);
            Dictionary<int, GaugeResetCommand> battDic = new Dictionary<int, GaugeResetCommand>();   
 
            // Stop wins over Start for a slot, whatever the order. A stored Stop is kept, and a
            // stored Start is replaced by the newer command. For example, Start 1, Stop 1, Start 1
            // leaves slot 1 at Stop. The delegate returns true only when a slot is first added.
            Func<GaugeResetCommand, string, bool> setDic = delegate(GaugeResetCommand comm, string no)
            {
                // The slot number comes as text. Convert.ToInt32 maps null to 0 and throws on text
                // that is not numeric, and such an exception leaves the handler.
                int battNo = Convert.ToInt32(no);
                if (battDic.ContainsKey(battNo))
                {
                    //Command for this battery slot already set
                    if ((battDic[battNo]) == GaugeResetCommand.Stop)
                    {
                        //If StopBattery is already set,then ignore if another Start for same no comes
                        return false; 
                    }
                    else
                    {
                        //StartBatteryGaugeReset is already set,update with the new command
                        battDic[battNo] = comm;
                        return false;                        
                    }
                }
                else
                {
                    //Command not already set for battery , so add, add it
                    battDic.Add(battNo,comm);
                    return true;
                }
            };
            foreach (var setting in param.SettingList)
            {
                // Keys other than the two reset keys are ignored.
                if (setting.Key == "StopBatteryResetForBatterySlot")
                {
                    if (!setDic(GaugeResetCommand.Stop, setting.Value))
                    {
                        continue;                       
                    }
                }
                else if (setting.Key == "StartBatteryResetForBatterySlot")
                {
                    setDic(GaugeResetCommand.Start, setting.Value);
                }
            }
            // Commands are sent only after every setting has been merged, one for each distinct
            // slot. An exception from sending leaves the handler before the response is built.
            foreach (var batt in battDic)
            {
                GaugeResetTool.SendGaugeResetCommand(new GaugeResetArgs()
                {
                    BatteryNumber = batt.Key,
                    Command = batt.Value
                });
            }

            ContractResponse contractResponse = new ContractResponse()
            {
                ContractVersion = "1.0.0.0",
                Response = new ResponseData()
                {
                    Data = string.Empty,
                    DataType = typeof(string).ToString()
                }
            };

            return CreateBrokerResponse(contractResponse);
        }
        /// <summary>
        /// Returns status, reset status, settings and the threshold list together.
        /// </summary>
        public Task<BrokerResponseTask> GetBatteryChargeThreshold(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            return GetBatteryMgmtResponseCommon(request, intermediateResponseFunction, cancellationToken, true, true,true,true);
        }
        /// <summary>
        /// Writes each Enable or Disable threshold setting to the hardware. Both keys take the same
        /// path, so IsEnabled inside the parsed value decides the state, not the key name. The
        /// handler always answers with an empty string.
        /// </summary>
        public Task<BrokerResponseTask> SetBatteryChargeThreshold(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            var param = Serializer.Deserialize<BatteryMgmtRequest>(request.Command.Parameter);
            Func<Task<BrokerResponseTask>> RespondWithNothing = () =>
            {
                return CreateBrokerResponse(new ContractResponse()
                {
                    ContractVersion = "1.0.0.0",
                    Response = new ResponseData()
                    {
                        Data = string.Empty,
                        DataType = typeof(string).ToString()
                    }
                });
            };
            // A missing parameter or setting list is not treated as an error and gets the same
            // empty response.
            if (param == null)
            {
                return RespondWithNothing();
            }
            else if (param.SettingList == null)
            {
                return RespondWithNothing();
            }
          
            // Copies the parsed fields into the hardware type and sets IsCapable to true for every
            // value written.
            Func<BatteryChargeThreshold, ChargeThreshold> ToChargeThreshold = input =>
            {
                ChargeThreshold threshold = new ChargeThreshold();                
                threshold.IsEnabled = input.IsEnabled;
                threshold.SlotNumber = input.Slot;
                threshold.StartValue = input.StartValue;
                threshold.StopValue = input.StopValue;
                threshold.IsCapable = true;
                return threshold;
            };

            foreach (var setting in param.SettingList)
            {
                if (setting.Key == "EnableBatteryChargeThreshold" || setting.Key == "DisableBatteryChargeThreshold")
                {
                    // A failure on one setting is swallowed, so later settings in the list are
                    // still applied. A null parse result is skipped.
                    try
                    {
                        var batteryThreshold = BatteryChargeThreshold.FromString(setting.Value);
                        if (batteryThreshold != null)
                        {
                            mBatteryInterface.SetChargeThreshold(ToChargeThreshold(batteryThreshold));
                        }
                    }
                    catch (Exception ex)
                    {
                    } 
                }
            }
           return RespondWithNothing();
        }
    }
}
