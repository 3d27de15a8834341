/*
 * Defines the signature, a sender plus ItemMovedEventArgs, that subscribing methods must match.
 */
namespace PrileNia.MyControl
{
    public delegate void ItemMovedEventHandler(object sender, ItemMovedEventArgs e);
}
