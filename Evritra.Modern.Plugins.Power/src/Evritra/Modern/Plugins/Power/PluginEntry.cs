/*
 * Acts as the plugin's entry point. Construction enables logging, builds a command mapper, wraps
 * it in a PluginEntryWrapper and registers the request handlers, in that order. App requests are
 * passed straight to the wrapper, while events are answered with an empty string.
 */
using System;
using System.Threading;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.ImController.PluginUtilities;

namespace Evritra.Modern.Plugins.Power
{
    public partial class PluginEntry : IPlugin, IDisposable
    {
        CommandMapper _commandMapper = null;
        PluginEntryWrapper _pluginEntryWrapper = null;
        public PluginEntry()
        {
            Logger.IsLoggingEnabled = true;

            _commandMapper = new CommandMapper();
            // The wrapper is given the mapper, so the mapper has to exist first. Registration
            // comes last, once both are in place.
            _pluginEntryWrapper = new PluginEntryWrapper(_commandMapper);

            RegisterRequestCommandHandler();
        }

        public virtual string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent)
        {
            // Passes the request XML, the intermediate response callback and the cancel handle
            // through to the wrapper unchanged.
            return _pluginEntryWrapper.HandleAppRequest(contractRequestXml, responseFunction, cancelEvent);
        }

        public virtual string HandleEvent(string eventXml)
        {
            // Returns an empty string for every event, whatever the XML contains.
            return "";
            // Since none yet, simply return an empty String
        }


        #region IDisposable Support
        /// <summary>
        /// Holds nothing to release; Dispose follows the standard pattern.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
