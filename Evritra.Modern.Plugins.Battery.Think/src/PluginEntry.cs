/*
 * Acts as the plugin object the host calls through IPlugin. Its constructor turns on verbose
 * logging, creates one RequestHandler and registers nine of its methods with a CommandMapper, each
 * under a contract name paired with a command name. Requests and events are passed to a
 * PluginEntryWrapper built on that mapper, so every call reaches the handlers through the
 * registered pairs.
 */
using Evritra.Modern.ImController.PluginUtilities;
using Evritra.Modern.Utilities.Services.Logging;
using System;
using System.Threading;
using Debug = System.Diagnostics.Debug;
using Conditional = System.Diagnostics.ConditionalAttribute;

namespace Evritra.Modern.Plugins.Battery.Think
{
    /// <summary>
    /// All three members are created in the constructor and never reassigned in the code shown.
    /// </summary>
    public class PluginEntry: Evritra.Modern.ImController.PluginUtilities.IPlugin
    {
        #region members
        private CommandMapper mCommandMapper;
        private PluginEntryWrapper mPluginWrapper;
        private RequestHandler mRequestHandler;

        #endregion members

        #region constructor

        public PluginEntry()
        {
            Logger.IsLoggingEnabled = true;
            Logger.Setup(Logger.LogSeverity.Verbose, "Plugins.ThinkBatteryPlugin");

            mRequestHandler = new RequestHandler();
            mCommandMapper = new CommandMapper();
            mPluginWrapper = new PluginEntryWrapper(mCommandMapper);

            // for BatteryInformation/
            mCommandMapper.RegisterRequestCommandHandler(
                "SystemInformation.Battery",
                "Get-Capability",
                mRequestHandler.GetCapabilitiesForBatteryInformation);

            mCommandMapper.RegisterRequestCommandHandler(
                "SystemInformation.Battery",
                "Get-BatteryInformation",
                mRequestHandler.GetBatteryInformation);

            mCommandMapper.RegisterRequestCommandHandler(
                "SystemManagement.BatteryMgmt",
                "Get-Capability",
                mRequestHandler.GetCapabilitiesForBatteryManagement);

            mCommandMapper.RegisterRequestCommandHandler(
                "SystemManagement.BatteryMgmt",
                "Get-BatteryStatus",
                mRequestHandler.GetBatteryStatus);

            mCommandMapper.RegisterRequestCommandHandler(
                "SystemManagement.BatteryMgmt",
                "Get-BatteryResetStatus",
                mRequestHandler.GetBatteryGaugeResetStatus);

            mCommandMapper.RegisterRequestCommandHandler(
                "SystemManagement.BatteryMgmt",
                "Start-BatteryReset",
                mRequestHandler.StartBatteryGaugeReset);

            mCommandMapper.RegisterRequestCommandHandler(
                "SystemManagement.BatteryMgmt",
                "Stop-BatteryReset",
                mRequestHandler.StopBatteryGaugeReset);

            //* BATTERY CHARGE THRESHOLD
            mCommandMapper.RegisterRequestCommandHandler(
                "SystemManagement.BatteryMgmt",
                "Get-BatteryChargeThreshold",
                mRequestHandler.GetBatteryChargeThreshold);

            mCommandMapper.RegisterRequestCommandHandler(
                "SystemManagement.BatteryMgmt",
                "Set-BatteryChargeThreshold",
                mRequestHandler.SetBatteryChargeThreshold);

        }

        /// <summary>
        /// IPlugin.HandleAppRequest (synchronous)
        /// </summary>
        /// <param name="contractRequestXml"></param>
        /// <param name="responseFunction"></param>
        /// <param name="cancelEvent"></param>
        /// <returns></returns>
        public string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent)
        {
            // Passes the request, response callback and cancel handle through unchanged, and
            // returns the wrapper's result string as is.
            return mPluginWrapper.HandleAppRequest(
                contractRequestXml,
                responseFunction,
                cancelEvent);

        }

        /// <summary>
        /// IPlugin.HandleEvent (synchronous)
        /// </summary>
        /// <param name="eventXml"></param>
        /// <returns></returns>
        public string HandleEvent(string eventXml)
        {
            // Events go to the same wrapper, so they are handled by whatever the wrapper does with
            // the mapper built in the constructor.
            return mPluginWrapper.HandleEvent(eventXml);

        }

        #endregion constructor

    }
}
