/*
 * Defines an attribute that can be placed on the assembly and on most kinds of members, more than
 * once per target. It carries three flags and a feature string, each read and written through an
 * explicit Get/Set method pair rather than a property. All three flags start true and the feature
 * string starts empty, so an instance whose setters are never called reports every flag as set.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Annotations
{
    /// <summary>
    /// Inherited = false hides the attribute from derived classes and overriding members, while
    /// AllowMultiple lets one target carry several instances with different settings.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Parameter | AttributeTargets.Delegate, AllowMultiple = true, Inherited = false)]
    [ComVisible(true)]
    internal sealed class ObfuscationSettingsAttribute : Attribute
    {
        [SpecialName]
        public bool GetExclude() => exclude;
        [SpecialName]
        public void SetExclude(bool value) => exclude = value;
        [SpecialName]
        public bool GetApplyToMembers() => applyToMembers;
        [SpecialName]
        public void SetApplyToMembers(bool value) => applyToMembers = value;
        [SpecialName]
        public string GetFeature() => feature;
        [SpecialName]
        public void SetFeature(string value) => feature = value;
        [SpecialName]
        public bool GetStripAfterObfuscation() => stripAfterObfuscation;
        [SpecialName]
        public void SetStripAfterObfuscation(bool value) => stripAfterObfuscation = value;
        private bool exclude = true;
        private bool applyToMembers = true;
        private bool stripAfterObfuscation = true;
        private string feature = "";
    }
}
