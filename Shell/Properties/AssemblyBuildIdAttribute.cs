using System;

namespace Shell
{
    /// <summary>
    /// The id of the build that made the assembly; "LocalBuild" or a build of "Main" marks a
    /// development build.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class AssemblyBuildIdAttribute : Attribute
    {
        public AssemblyBuildIdAttribute(string buildId)
        {
            this.BuildId = buildId;
        }

        public string BuildId { get; private set; }
    }
}
