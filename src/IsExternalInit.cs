namespace System.Runtime.CompilerServices;

// Mono's mscorlib lacks this marker type, which init accessors and record structs need.
internal static class IsExternalInit
{
}
