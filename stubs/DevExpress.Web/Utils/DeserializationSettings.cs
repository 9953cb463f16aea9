// Stand-in for the DevExpress deserialization guard (no registry serves it): the stand-ins deserialize no types by name, so there is nothing to guard.
namespace DevExpress.Utils;

public static class DeserializationSettings
{
    public static void RegisterTrustedClass(Type type)
    {
    }

    public static void InvokeTrusted(Action action)
    {
        action();
    }
}
