/*
 * Defines the signature, a sender plus ItemMovingEventArgs, that subscribing methods must match.
 */
namespace PrileNia.MyControl
{
    public delegate void ItemMovingEventHandler(object sender, ItemMovingEventArgs e);
}
