/*
 * Declares callback signatures for reporting errors and for looking up functions and variables by
 * object and variable name, plus the proxy interfaces used to invoke methods and to pass in field
 * values and host-application objects.
 */
namespace evrilix.CSharpScript.Utilities
{
    public delegate void ErrorHandler(string lineText, int line, int position, string errorMessage);

    public delegate object FunctionHandler(string objectName, string variableName, object[] parameter);

    public interface ICSharpDomainFieldInitializerProxy
    {
        /// <summary>
        /// A list of pairs keeps the caller's order and, unlike a dictionary, allows repeated keys.
        /// </summary>
        void InitializeFields(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, object>> fieldValues);
    }

    public interface ICSharpDomainProxy
    {
        void Invoke(string methodName);

        void InitializeHostApplications(string hostName, object dispatch, uint pid);

        void Invoke(InvokeDelegate invokeDelegate);
    }

    public delegate void InvokeDelegate();
    public delegate object VarHandlerGet(string objectName, string variableName);

    public delegate void VarHandlerSet(string objectName, string variableName, object parameter);
}
