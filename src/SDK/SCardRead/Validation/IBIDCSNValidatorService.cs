/*
 * Contract for a service that reports its health and version and returns a status string for a
 * card serial number, optionally with a second number.
 */
namespace GALBENO.GOV.SELRODEX.Smartcard.SDK.SCardRead.Validation
{
    interface IBIDCSNValidatorService
    {
        bool checkServiceHealth();

        string getServiceVersion();

        string verifyCardStatus(string cardSerialNumber);

        string verifyCardStatusEx(string cardSerialNumber, string cprNumber);

    }
}
