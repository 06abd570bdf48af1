/*
 * The constructor registers one payment processor and a plugins-menu button bound to its
 * ShiftReport, and it keeps both returned subscriptions; Dispose disposes them, which unregisters
 * both. Start errors are logged and rethrown, while errors in Dispose are only logged.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.V5;

namespace ValtaRo
{
    // Плагин, который создает iikoFront
    public class ValtaRoPlugin : IFrontPlugin
    {
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

        public ValtaRoPlugin()
        {
            try
            {
                var processor = new ValtaRoPaymentProcessor();
                _subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(processor));
                _subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu("Brisaro: сменный отчет", processor.ShiftReport));
                PluginContext.Log.Info("ValtaRo plugin started");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error in ValtaRoPlugin start", ex);
                throw;
            }
        }

        public void Dispose()
        {
            try
            {
                // If one subscription throws, the loop stops there, and the remaining
                // subscriptions and the list are left as they were.
                _subscriptions.ForEach(subscription => subscription.Dispose());
                _subscriptions.Clear();
                PluginContext.Log.Info("ValtaRo plugin stopped");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error when ValtaRoPlugin dispose", ex);
            }
        }
    }
}
