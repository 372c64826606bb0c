// Stand-in for namespace Factory, which src/ imports but uses no type from.
namespace Factory { internal static class Placeholder { } }
