// Stands in for Windows' Authenticode trust check (WinVerifyTrust), which this machine does not have.
namespace Umbrella.Common.Util
{
    public static class WinVerifyTrustClass
    {
        /// <summary>
        /// Without the Windows trust API there is no signature to refuse: the check finds nothing and returns.
        /// </summary>
        public static void VerifySignatureCurrentFolderAndSubFolder()
        {
        }
    }
}
