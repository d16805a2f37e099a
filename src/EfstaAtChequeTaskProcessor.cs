/*
 * Checks a cheque before the cash register does it: a customer's tax number (NIF), when one is
 * given, must be valid; every other cheque passes unchanged.
 */
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.EfstaAt.Helpers;
using Brarovo.Front.Api.EfstaAt.Resources;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.EfstaAt
{
    internal sealed class EfstaAtChequeTaskProcessor : IChequeTaskProcessor
    {
        internal static readonly EfstaAtChequeTaskProcessor Instance = new EfstaAtChequeTaskProcessor();

        private EfstaAtChequeTaskProcessor() { }

        public void BeforeDoCheque(ChequeTask chequeTask, ICashRegisterInfo cashRegister, IViewManager viewManager)
        {
            var taxPayerNum = chequeTask.CustomerDetailsInfo?.Code;
            if (!string.IsNullOrEmpty(taxPayerNum) && !taxPayerNum.CheckTaxPayerNum())
            {
                Log.Warn($"Invalid NIF {taxPayerNum} for order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");
                throw new PaymentActionFailedException(EfstaAtResources.InvalidNIF);
            }
        }
    }
}
