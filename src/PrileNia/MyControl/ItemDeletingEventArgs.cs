/*
 * Defines the signature, a sender plus ItemDeletingEventArgs, that subscribing methods must match.
 */
namespace PrileNia.MyControl
{
    public delegate void ItemDeletingEventHandler(object sender, ItemDeletingEventArgs e);
}
