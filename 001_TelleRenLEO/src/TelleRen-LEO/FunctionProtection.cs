using CitizenFX.Core.Native;

namespace TelleRen
{
    public static class FunctionProtection
    {
        public static bool IsPauseMenuActive()
        {
            return API.IsPauseMenuActive();
        }
    }
}
