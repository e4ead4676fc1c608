/*
 * Outcome codes that end each tuple listed by GetResultList.
 */
namespace Torritix.Common.DiagWrapper.Helper
{
    public class CallbackData
    {
    }

    public enum STATUSCODE
    {
        PASSED,
        FAILED,
        ABORTED
    }
}
