using System;
using Service.RG;

namespace ActivationExample
{
    /// <summary>
    /// Verifies a licence code (arguments: e-mail and code) with the licence server that
    /// Service.RG.settings.json names, and prints the orders or the refusal.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string email = args.Length > 0 ? args[0] : "user@example.com";
            string code = args.Length > 1 ? args[1] : "ABCD-EFGH-IJKL";
            Console.WriteLine("licence server reached: {0}", ActivationService.IsHasInternetConnection().Result);
            var user = ActivationService.Instance.VerifyOrder(email, code);
            Console.WriteLine(user == null ? "refused: " + ActivationService.Instance.LastErrorMessage : user.Orders.Count + " orders");
        }
    }
}
