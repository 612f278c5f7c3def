/*
 * Runs the library's login steps from the command line with the PIN from the first argument,
 * printing each step as its name, OK or FAILED and its message. One LoginInfo passes through every
 * step, so each step works on what earlier ones filled in. On success it prints the session and
 * enterprise details, then re-authenticates with the same PIN.
 */
using System;
using System.Text;
using Renlera.Common;

namespace Renlera.Example
{
    /// <summary>
    /// Logs the operator of the card in the reader in, in the order a login form calls the
    /// library, with the PIN of the first argument; then re-authenticates with the same PIN.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            // With no argument the PIN is empty, and it is passed on as is.
            string pin = args.Length > 0 ? args[0] : string.Empty;
            LoginInfo loginInfo = new LoginInfo();
            loginInfo.passWord = pin;
            string message;

            // The || chain stops at the first step that returns false, so no later step runs on a
            // partly filled LoginInfo. Each Step call reads message after the call before it has
            // set it, because C# evaluates arguments left to right.
            if (!Step("CheckServer", CommFunc.CheckServer(out message), message)
                || !Step("IKeyVerify", CommFunc.IKeyVerify(pin, loginInfo, out message), message)
                || !Step("DealRAInfo", CommFunc.DealRAInfo(loginInfo, out message), message)
                || !Step("DealLoginInfo", CommFunc.DealLoginInfo(loginInfo, out message), message)
                || !Step("CheckCustomsCode", CommFunc.CheckCustomsCode(loginInfo, out message), message)
                || !Step("CheckCertDate", CommFunc.CheckCertDate(loginInfo, out message), message)
                || !Step("VerifyRAWithDCA", CommFunc.VerifyRAWithDCA(loginInfo, out message), message)
                || !Step("CheckKeyInfomation", CommFunc.CheckKeyInfomation(loginInfo, out message), message)
                || !Step("Authenticate", CommFunc.Authenticate(pin, loginInfo, true, out message), message)
                || !Step("CasAuthenticate", CasLogin.CasAuthenticate(loginInfo, out message), message))
                return 1;

            Console.WriteLine("SessionId: " + loginInfo.SessionId);
            Console.WriteLine("EntId: " + loginInfo.entId);
            Console.WriteLine("CustomsCode: " + CommFunc.GetCustomsCode(loginInfo.entInfo, loginInfo.entMode));
            Console.WriteLine("IsSingleInstance: " + CommFunc.IsSingleInstance());
            // The exit code is 0 only when this last re-authentication succeeds.
            return Step("ReAuthenticate", CasLogin.ReAuthenticate(pin, loginInfo, out message), message) ? 0 : 1;
        }

        static bool Step(string name, bool ok, string message)
        {
            Console.WriteLine(name + ": " + (ok ? "OK" : "FAILED") + " " + message);
            return ok;
        }
    }
}
