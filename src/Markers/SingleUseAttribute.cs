/*
 * Marks a class or struct at most once; derived types don't inherit it.
 */
using System;

namespace Markers
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    internal sealed class SingleUseAttribute : Attribute { }
}
