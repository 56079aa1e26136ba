/*
 * Turns a rental id into a redirect to the page of the client who owns that rental. A loading page
 * shows first. Once the view is attached, the rental's client id is looked up or fetched, shared
 * values for the client page are set, and the route is replaced with that client's screen.
 */
using System;
using System.Linq;
using Avalonia.Controls;

namespace Norvirex;

public sealed class MRental : Decorator {
    readonly AppModel app = AppModel.instance;
    readonly MRouter router = MRouter.shared;
    readonly string id;
    readonly System.Guid tab;

    public MRental(string id, System.Guid tab) {
        this.id = id;
        this.tab = tab;
        Child = MPage.Make("שוכרים", tab, MLoading.Make());
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e) {
        base.OnAttachedToVisualTree(e);
        // the route carries no client id, so the row is fetched first for its owner; a gone row
        // goes back, anything else is shown as an error
        Job.launch(async () => {
            // app.rentals is checked first, and the store's known list only when app.rentals is
            // null. A missing row in either leaves cid null, so the rental is fetched.
            var cid = (app.rentals?.rentals ?? MRentalStore.shared.known)?.FirstOrDefault(x => x.id == id)?.clientId;
            if (cid == null) {
                try {
                    var r = await app.api.rental(id);
                    // The fetched row is kept in the store's one slot.
                    MRentalStore.shared.one = r;
                    cid = r.clientId;
                } catch (ApiException x) when (x.status == 404) {
                    router.back();
                    return;
                } catch (Exception x) {
                    Child = MPage.Make("שוכרים", tab, MError.Make((x as ApiException)?.message ?? x.Message, null));
                    return;
                }
            }
            // Both shared values are set before router.replace, so they are already in place when
            // the client screen is requested.
            MRentalStore.shared.cur = id;
            MClientPage.openTab = "rent";
            router.replace(MScreen.client(cid));
        });
    }
}
