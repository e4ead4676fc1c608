namespace NativeInterfaces
{
    // Called by DiagWrapper and the native engine with a key and its value, such as ("TestStatus", "Passed").
    public delegate void RunTestCallback(string key, string value);
}
