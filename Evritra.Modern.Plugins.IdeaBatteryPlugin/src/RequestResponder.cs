/*
 * Answers battery information and battery management contract requests by reading from or writing
 * to battery agent objects and wrapping the serialized result in a BrokerResponseTask. The public
 * handlers match the signature the plugin entry registers with its command mapper, and most
 * forward to a private helper that serializes one agent call into ResponseData with the matching
 * contract version and data type. The charge mode get and set handlers also start the Selnotra VPC
 * event monitor thread on entry. In their finally blocks they either stop that thread or mark the
 * reply to be kept alive, depending on what the start call returned. A successful set raises a
 * charge mode notification on the monitor, and a blocking get registers a named event with the
 * monitor for that same charge mode type, sending a fresh reading each time the event is signaled.
 */
namespace Evritra.Modern.Plugins.IdeaBatteryPlugin
{
    using Evritra.Modern.Contracts.BatteryInformation;
    using Evritra.Modern.ImController.ImClient.Models;
    using Evritra.Modern.Plugins.Idea.Ideapad.EvritraVirtualPowerControllerEventMonitor;
    using Evritra.Modern.Utilities.Services;
    using Evritra.Modern.Utilities.Services.Logging;
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    internal class RequestResponder
    {
        /// <summary>
        /// Both agent fields are filled from BatteryAgent.GetInstance in the constructor.
        /// Information queries use one, and management queries and the set use the other.
        /// </summary>
        private IBatteryInformation _batteryInformation;
        private IBatteryManagement _batteryManagement;

        public RequestResponder()
        {
            _batteryInformation = BatteryAgent.GetInstance();
            _batteryManagement = BatteryAgent.GetInstance();
        }

        /// <summary>
        /// The four simple get handlers ignore the intermediate callback and the cancellation
        /// token, and each returns one completed reply.
        /// </summary>
        public async Task<BrokerResponseTask> BatteryInformationGetCapabilityAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            return await this.GetAndReplyWithBatteryInformationCapabilityAsync(request);
        }

        public async Task<BrokerResponseTask> GetBatteryInformationAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            return await this.GetAndReplyWithBatteryInformationAsync(request);
        }

        public async Task<BrokerResponseTask> BatteryManagementGetCapabilityAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            return await this.GetAndReplyWithBatteryManagementCapabilityAsync(request);
        }

        public async Task<BrokerResponseTask> GetBatteryStatusAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            return await this.GetAndReplyWithBatteryStatusAsync(request);
        }

        /// <summary>
        /// Returns the current charge mode. When the parameter carries a ResponseDuration, it
        /// instead streams readings as intermediate replies until that duration ends, the caller
        /// cancels, or an intermediate send is refused.
        /// </summary>
        public async Task<BrokerResponseTask> GetBatteryChargeModeAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            BrokerResponseTask response = null;

            // Only a start result of exactly 1 counts as the first request for the finally block;
            // any other value leads to a stop call at the end instead.
            bool isFirstRequestToSelnotraVpcMonitor = SelnotraVpcEventMonitor.Instance().StartSelnotraVpcEventMonitorThread() == 1;

            try
            {
                // If cancellation was already requested, nothing is read and response stays null,
                // so the finally block decides what is returned.
                if (cancellationToken.IsCancellationRequested == false)
                {
                    // deserializes a string to an object
                    var batteryMgmtRequest = Serializer.Deserialize<Evritra.Modern.Contracts.SystemManagement.BatteryManagement.BatteryMgmtRequest>(request.Command.Parameter);

                    // check if this is a blocking call
                    if (batteryMgmtRequest.ResponseDuration != null)
                    {
                        // A fresh GUID names the wait handle, so each blocking request registers a
                        // distinct event name with the monitor.
                        System.Guid ewhNameGuid = System.Guid.NewGuid();

                        // The handle starts signaled and auto-resets. The first WaitAny therefore
                        // returns index 1 at once and sends the current mode as the first
                        // intermediate reply, and each later signal releases exactly one wait.
                        using (System.Threading.EventWaitHandle ewh = new System.Threading.EventWaitHandle(true, System.Threading.EventResetMode.AutoReset, ewhNameGuid.ToString()))
                        {
                            SelnotraVpcEventMonitor.Instance().RegisterSelnotraVpcEvent(SelnotraVpcEventMonitorType.BatteryChargingMode, ewhNameGuid.ToString());

                            // The timer source cancels itself after ResponseDuration. For example,
                            // with 30 seconds, index 2 fires 30 seconds after this line and ends
                            // the loop with a final reply.
                            CancellationTokenSource cts = new CancellationTokenSource((TimeSpan)batteryMgmtRequest.ResponseDuration);

                            try
                            {
                                // Order matters here. WaitAny reports the lowest index among
                                // signaled handles, so caller cancellation wins over a pending
                                // mode change, and a pending change is sent before the timeout is
                                // taken.
                                System.Threading.WaitHandle[] whArray = new System.Threading.WaitHandle[]
                                {
                                    cancellationToken.WaitHandle,
                                    ewh,
                                    cts.Token.WaitHandle
                                };

                                while (true)
                                {
                                    int idx = System.Threading.WaitHandle.WaitAny(whArray);

                                    if (idx == 0)
                                    {
                                        // Caller cancellation leaves the loop with no reply. The
                                        // outer finally then either stops the monitor or
                                        // substitutes an empty completed reply.
                                        response = null;
                                        break;
                                    }
                                    else if (idx == 1)
                                    {
                                        response = await this.GetAndReplyWithBatteryChargeModeAsync(request);
                                        // The reading is marked incomplete at 0 percent, so it is
                                        // sent as an in-progress update rather than a final reply.
                                        response.IsComplete = false;
                                        response.PercentageComplete = 0;

                                        bool success = intermediateResponseFunction.Invoke(Serializer.Serialize(response));

                                        // A false return from the callback ends the loop with no
                                        // reply, the same as a cancellation.
                                        if (success == false)
                                        {
                                            response = null;
                                            break;
                                        }
                                    }
                                    else if (idx == 2)
                                    {
                                        // The timeout sends one last reading marked complete at
                                        // 100 percent, and that reading is the value this method
                                        // returns.
                                        response = await this.GetAndReplyWithBatteryChargeModeAsync(request);
                                        response.IsComplete = true;
                                        response.PercentageComplete = 100;

                                        break;
                                    }
                                }
                            }
                            finally
                            {
                                // Also when reading the mode or the intermediate send throws, the
                                // timer is freed and the name unregistered before its handle goes.
                                cts.Dispose();
                                SelnotraVpcEventMonitor.Instance().UnregisterSelnotraVpcEvent(SelnotraVpcEventMonitorType.BatteryChargingMode, ewhNameGuid.ToString());
                            }
                        }
                    }
                    else
                    {
                        response = await this.GetAndReplyWithBatteryChargeModeAsync(request);
                        response.IsComplete = true;
                        response.PercentageComplete = 100;
                    }
                }
            }
            catch
            {
                // Any exception in the try, including a failed deserialization or an intermediate
                // send that throws, falls back to a plain reading of the current mode, which the
                // helper marks complete. If this read throws too, the exception leaves the method
                // after the finally runs.
                response = await this.GetAndReplyWithBatteryChargeModeAsync(request);
            }
            finally
            {
                // On the not-first path, the monitor thread is stopped and response is returned as
                // is, possibly null. On the first path, the reply always gets KeepAliveMinutes of
                // Int32.MaxValue, and a null reply is replaced by an empty completed one.
                if (isFirstRequestToSelnotraVpcMonitor == false)
                {
                    SelnotraVpcEventMonitor.Instance().StopSelnotraVpcEventMonitorThread();
                }
                else
                {
                    if (response != null)
                    {
                        response.KeepAliveMinutes = Int32.MaxValue;
                    }
                    else
                    {
                        response = new BrokerResponseTask() { ContractResponse = new ContractResponse() { Response = new ResponseData() { Data = String.Empty, DataType = String.Empty } }, PercentageComplete = 100, IsComplete = true, KeepAliveMinutes = Int32.MaxValue };
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Applies the charge mode from the request parameter. There is no catch, so a failed
        /// deserialize or set propagates to the caller after the finally block has run its
        /// stop-or-keep-alive step.
        /// </summary>
        public async Task<BrokerResponseTask> SetBatteryChargeModeAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            bool isFirstRequestToSelnotraVpcMonitor = SelnotraVpcEventMonitor.Instance().StartSelnotraVpcEventMonitorThread() == 1;

            BrokerResponseTask response = null;

            try
            {
                response = await this.SetBatteryChargeModeAndReplyWithNothingAsync(request);

                // the event is only raised when the set operation succeeded
                SelnotraVpcEventMonitor.Instance().NotifySelnotraEvent(SelnotraVpcEventMonitorType.BatteryChargingMode);
            }
            finally
            {
                // Does the same monitor bookkeeping as GetBatteryChargeModeAsync: it stops the
                // thread when the start call did not return 1, and otherwise keeps the reply alive
                // for Int32.MaxValue minutes.
                if (isFirstRequestToSelnotraVpcMonitor == false)
                {
                    SelnotraVpcEventMonitor.Instance().StopSelnotraVpcEventMonitorThread();
                }
                else
                {
                    if (response != null)
                    {
                        response.KeepAliveMinutes = Int32.MaxValue;
                    }
                    else
                    {
                        response = new BrokerResponseTask() { ContractResponse = new ContractResponse() { Response = new ResponseData() { Data = String.Empty, DataType = String.Empty } }, PercentageComplete = 100, IsComplete = true, KeepAliveMinutes = Int32.MaxValue };
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Ignores eventDetails and returns an already completed task holding a new, empty
        /// EventResponse.
        /// </summary>
        public Task<EventResponse> RespondToEventAsync(EventReaction eventDetails)
        {
            return Task.FromResult(new EventResponse());
        }

        /// <summary>
        /// Each helper below runs its agent call synchronously and returns Task.FromResult, so
        /// awaiting it never yields. Its reply is complete at 100 percent and carries the
        /// serialized agent result in Data.
        /// </summary>
        private Task<BrokerResponseTask> GetAndReplyWithBatteryInformationCapabilityAsync(ContractRequest request)
        {
            ContractResponse responseToSend = null;
            var responseString = Serializer.Serialize(this._batteryInformation.GetBatteryInformationCapability());
            responseToSend = new ContractResponse() { ContractVersion = ContractConstants.Get.ContractVersion, Response = new ResponseData() { Data = responseString, DataType = ContractConstants.Get.DataTypeCapabilityResponse } };
            return Task.FromResult(new BrokerResponseTask() { IsComplete = true, PercentageComplete = 100, ContractResponse = responseToSend });
        }

        private Task<BrokerResponseTask> GetAndReplyWithBatteryInformationAsync(ContractRequest request)
        {
            ContractResponse responseToSend = null;
            var responseString = Serializer.Serialize(this._batteryInformation.GetBatteryInformation());
            responseToSend = new ContractResponse() { ContractVersion = ContractConstants.Get.ContractVersion, Response = new ResponseData() { Data = responseString, DataType = ContractConstants.Get.DataTypeBatteryInformationResponse } };
            return Task.FromResult(new BrokerResponseTask() { IsComplete = true, PercentageComplete = 100, ContractResponse = responseToSend });
        }

        private Task<BrokerResponseTask> GetAndReplyWithBatteryManagementCapabilityAsync(ContractRequest request)
        {
            ContractResponse responseToSend = null;
            var responseString = Serializer.Serialize(this._batteryManagement.GetBatteryManagementCapability());
            responseToSend = new ContractResponse() { ContractVersion = Evritra.Modern.Contracts.BatteryManagement.ContractConstants.Get.ContractVersion, Response = new ResponseData() { Data = responseString, DataType = Evritra.Modern.Contracts.BatteryManagement.ContractConstants.Get.DataTypeCapabilityResponse } };
            return Task.FromResult(new BrokerResponseTask() { IsComplete = true, PercentageComplete = 100, ContractResponse = responseToSend });
        }

        private Task<BrokerResponseTask> GetAndReplyWithBatteryStatusAsync(ContractRequest request)
        {
            ContractResponse responseToSend = null;
            var responseString = Serializer.Serialize(this._batteryManagement.GetBatteryStatus());
            responseToSend = new ContractResponse() { ContractVersion = Evritra.Modern.Contracts.BatteryManagement.ContractConstants.Get.ContractVersion, Response = new ResponseData() { Data = responseString, DataType = Evritra.Modern.Contracts.BatteryManagement.ContractConstants.Get.DataTypeBatteryMgmtResponse } };
            return Task.FromResult(new BrokerResponseTask() { IsComplete = true, PercentageComplete = 100, ContractResponse = responseToSend });
        }

        private Task<BrokerResponseTask> GetAndReplyWithBatteryChargeModeAsync(ContractRequest request)
        {
            ContractResponse responseToSend = null;
            // Uses the same DataTypeBatteryMgmtResponse tag as the battery status reply; the two
            // differ only in which agent call filled Data.
            var responseString = Serializer.Serialize(this._batteryManagement.GetBatteryChargeMode());
            responseToSend = new ContractResponse() { ContractVersion = Evritra.Modern.Contracts.BatteryManagement.ContractConstants.Get.ContractVersion, Response = new ResponseData() { Data = responseString, DataType = Evritra.Modern.Contracts.BatteryManagement.ContractConstants.Get.DataTypeBatteryMgmtResponse } };
            return Task.FromResult(new BrokerResponseTask() { IsComplete = true, PercentageComplete = 100, ContractResponse = responseToSend });
        }

        private Task<BrokerResponseTask> SetBatteryChargeModeAndReplyWithNothingAsync(ContractRequest request)
        {
            ContractResponse responseToSend = null;
            // The set parameter is the same BatteryMgmtRequest type the get handler reads
            // ResponseDuration from, and here the whole object is passed to the agent.
            var batteryMgmtRequest = Serializer.Deserialize<Evritra.Modern.Contracts.SystemManagement.BatteryManagement.BatteryMgmtRequest>(request.Command.Parameter);
            this._batteryManagement.SetBatteryChargeMode(batteryMgmtRequest);
            // The reply has empty Data and DataType, so a successful set returns only the contract
            // version.
            responseToSend = new ContractResponse() { ContractVersion = Evritra.Modern.Contracts.BatteryManagement.ContractConstants.Get.ContractVersion, Response = new ResponseData() { Data = String.Empty, DataType = String.Empty } };
            return Task.FromResult(new BrokerResponseTask() { IsComplete = true, PercentageComplete = 100, ContractResponse = responseToSend });
        }
    }
}
