using HarmonyLib;

namespace GC.Server.Courier;

// every cart with a network view gets the claim handler registered
[HarmonyPatch(typeof(Vagon), nameof(Vagon.Awake))]
internal static class CourierCartPatch
{
    private static void Postfix(Vagon __instance)
    {
        ZNetView view = __instance.m_nview;
        // Without a network view or its ZDO there is nothing to register the RPC on, so such carts
        // get no claim handler.
        if (view == null || view.GetZDO() == null) return;

        Vagon cart = __instance;
        // The handler captures this cart, so a claim sent to its view always acts on the cart it
        // was registered for.
        view.Register<long, long, int>(
            "GC_Courier_Claim",
            (sender, playerId, whistler, meat) => Transport.Claim(cart, sender, playerId, whistler, meat));
    }
}
