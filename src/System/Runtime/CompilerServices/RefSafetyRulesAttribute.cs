namespace System.Runtime.CompilerServices
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed partial class RefSafetyRulesAttribute : global::System.Attribute
    {
        /// <summary>
        /// Allowed once per module and not inherited; the argument becomes Version.
        /// </summary>
        public RefSafetyRulesAttribute(int d)
        {
            Version = d;
        }
    }
}
