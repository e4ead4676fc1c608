/// <summary>
/// Test ids, cast to int for RunTest; resume raises the continue flag.
/// </summary>
public static class Constants
{
    public enum TESTID
    {
        ALL_TESTS,
        SUSPEND_AND_RESUME
    }
}
