/*
 * Picks an Exchange executor by trying Exchange2007 first and falling back to Exchange2010. It
 * returns null if neither IsAvailable, and only the chosen executor gets InitializeExecutor with
 * the parameters.
 */
using System.Collections.Generic;

namespace ADImportServiceLib.Exchange
{
    public static class ExchangeFactory
    {
        public static ExchangeBase GetExchangeInstance(Dictionary<string, object> parameters)
        {
            ExchangeBase exchangeExecutor = new Exchange2007();
            if (!exchangeExecutor.IsAvailable())
            {
                exchangeExecutor = new Exchange2010();
                if (!exchangeExecutor.IsAvailable())
                    return null;
            }
            exchangeExecutor.InitializeExecutor(parameters);
            return exchangeExecutor;
        }
    }
}
