// Stand-in for the host's SDK (plug-in registration markers): not the host's own code.
namespace SDM.Plugin.SDK.Registration;

/// <summary>Marks a module that the host finds and loads.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class AutoRegisterAttribute : Attribute;

/// <summary>Marks a class resolved anew each time.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class TransientAttribute : Attribute;
