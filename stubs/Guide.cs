// Stand-in for Microsoft.Xna.Framework.GamerServices.Guide, the Windows Phone
// Marketplace and keyboard guide, which MonoGame does not carry. It answers
// unpaid: the game stays in trial mode, and ShowMarketplace buys nothing. Only
// a test's own call may set IsTrialMode to false.
using System;
using System.Threading.Tasks;

namespace Microsoft.Xna.Framework.GamerServices
{
    public static class Guide
    {
        public static bool IsTrialMode { get; set; } = true;

        public static bool IsVisible
        {
            get { return false; }
        }

        public static void ShowMarketplace(PlayerIndex player)
        {
            Console.WriteLine("Marketplace stand-in: no purchase is made here.");
        }

        // The keyboard guide: the player accepts the default text.
        public static IAsyncResult BeginShowKeyboardInput(PlayerIndex player, string title, string description, string defaultText, AsyncCallback callback, object state)
        {
            return Task.FromResult(defaultText);
        }

        public static string EndShowKeyboardInput(IAsyncResult result)
        {
            return ((Task<string>)result).Result;
        }
    }
}
