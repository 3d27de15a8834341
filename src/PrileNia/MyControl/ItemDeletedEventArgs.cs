/*
 * Defines the signature, a sender plus ItemDeletedEventArgs, that subscribing methods must match.
 */
namespace PrileNia.MyControl
{
    public delegate void ItemDeletedEventHandler(object sender, ItemDeletedEventArgs e);
}
