namespace PrileNia
{
    public partial class SetPage
    {
    }
}
