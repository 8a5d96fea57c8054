/*
 * Wraps a Hessian remote service that reports card status, server health and server version for a
 * configured address. The constructor only stores the address and a proxy factory; the proxy is
 * created on the first call to any method and reused afterwards. Each method turns a
 * CHessianException into false or null, while other exceptions reach the caller.
 */
using System;
using System.Reflection;

using log4net;

using hessiancsharp.io;

namespace GALBENO.GOV.SELRODEX.Smartcard.SDK.SCardRead.Validation
{
    public class BIDCSNValidationClient
    {
        private hessiancsharp.client.CHessianProxyFactory hessianProxyFactory;
        private IBIDCSNValidatorService validationService;
        private string bidValidationServiceAddress = String.Empty;
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public BIDCSNValidationClient(string validationServiceAddress)
        {
            log.Info("Constructing Service " + validationServiceAddress);
            hessianProxyFactory = new hessiancsharp.client.CHessianProxyFactory();
            this.bidValidationServiceAddress = validationServiceAddress;
        }

        /// <summary>
        /// Initialize the Hessian client proxy to call the service methods
        /// </summary>
        private void InitHessianClientProxy()
        {
            // Created once on first use; later calls reuse it with the address given to the
            // constructor.
            if (validationService == null)
            {
                validationService = (IBIDCSNValidatorService)hessianProxyFactory.Create(typeof(IBIDCSNValidatorService), this.bidValidationServiceAddress);
                log.Info("Initiating service connection object");
            }
        }

        /// <summary>
        /// Function to check the health of the validation server service
        /// </summary>
        /// <returns></returns>
        public bool CheckValidationServerHealth()
        {
            InitHessianClientProxy();
            try
            {
                // Returns false on a Hessian failure, so an unreachable server and an unhealthy
                // one look the same to the caller.
                return validationService.checkServiceHealth();
            }
            catch (CHessianException ex)
            {
                log.Warn("CHessianException", ex);
                return false;
            }
        }
        /// <summary>
        /// Function to do the card verification and will return the card holder status
        /// </summary>
        /// <param name="cardSerialNo"></param>
        /// <param name="cprNumber"></param>
        /// <returns></returns>
        public string VerifyCardStatusEx(String cardSerialNo, String cprNumber)
        {
            log.DebugFormat("Verifying card Status with server CSN={0},CPR={1}", cardSerialNo, cprNumber);
            InitHessianClientProxy();
            try
            {
                // Returns the server's status string as it is; null means the Hessian call failed.
                return validationService.verifyCardStatusEx(cardSerialNo, cprNumber);
            }
            catch (CHessianException ex)
            {
                log.Warn("CHessianException", ex);
                return null;
            }
        }

        /// <summary>
        /// function to get the Server version information
        /// </summary>
        /// <returns></returns>
        public string GetValidationServiceVersion()
        {
            InitHessianClientProxy();
            try
            {
                // Null means the Hessian call failed, not that the server sent no version.
                return validationService.getServiceVersion();
            }
            catch (CHessianException ex)
            {
                log.Warn("CHessianException", ex);
                return null;
            }
        }
    }
}
