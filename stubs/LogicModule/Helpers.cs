// Stand-in for the logic engine's SDK: the helper extensions that the nodes call.
using System;

namespace LogicModule.Nodes.Helpers
{
    public static class ObjectExtensions
    {
        public static void ThrowIfNull(this object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        public static bool IsNull(this object value)
        {
            return value == null;
        }
    }
}
