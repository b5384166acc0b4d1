// Stand-in for the input library's core: the attributes that tell the obfuscator which names to keep.
using System;

namespace Rewired
{
    /// <summary>Marks a member or type whose name must survive obfuscation (rename = false).</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
    public sealed class CustomObfuscationAttribute : Attribute
    {
        public bool rename = true;
    }

    /// <summary>Which member names of a class the obfuscator may rename.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    public sealed class CustomClassObfuscationAttribute : Attribute
    {
        public bool renamePrivateMembers = true;
        public bool renamePubIntMembers = true;
    }
}
