using System;

namespace RallaVik
{
    /// <summary>
    /// All members are const, so other assemblies compile these strings in and must be rebuilt to
    /// pick up a changed version.
    /// </summary>
    public struct RennetorVersion
    {
        private const string name = "5.3";
        private const string major = "0";
        private const string build = "316";

        /// <summary>
        /// Version string on the form "5.3.0".
        /// </summary>
        public const string MajorVersion = RennetorVersion.name + "." +
                                           RennetorVersion.major;

        /// <summary>
        /// Version string on the form "5.3.0.316", which is MajorVersion with a build number
        /// appended.
        /// </summary>
        public const string FullVersion = RennetorVersion.MajorVersion + "." +
                                          RennetorVersion.build;
    }  
}
