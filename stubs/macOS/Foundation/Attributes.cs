// Stand-in for the macOS framework Foundation (the export/register attributes of the Objective-C bridge).
using System;

namespace Foundation
{
    /// <summary>Names the Objective-C selector a member answers to. Only kept as metadata here.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor, AllowMultiple = false)]
    public partial class ExportAttribute : Attribute
    {
        public ExportAttribute() { }
        public ExportAttribute(string selector) { Selector = selector; }
        public string Selector { get; set; }
    }

    /// <summary>Names the Objective-C class; the storyboard loader finds classes by this name.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class RegisterAttribute : Attribute
    {
        public RegisterAttribute() { }
        public RegisterAttribute(string name) { Name = name; }
        public RegisterAttribute(string name, bool isWrapper) { Name = name; IsWrapper = isWrapper; }
        public string Name { get; set; }
        public bool IsWrapper { get; set; }
    }

    /// <summary>Linker hint; no effect here.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public sealed partial class PreserveAttribute : Attribute
    {
        public PreserveAttribute() { }
        public bool AllMembers { get; set; }
        public bool Conditional { get; set; }
    }
}
