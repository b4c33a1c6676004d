using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>
    /// Names a capability class as the host knows it; the host finds a handler by this name plus the member name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class SOLNOTECApiAttribute : Attribute
    {
        public SOLNOTECApiAttribute(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }
}
