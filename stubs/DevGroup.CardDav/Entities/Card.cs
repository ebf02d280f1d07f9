// Stand-in for DevGroup.CardDav (not served by any registry): the plain card value.
namespace DevGroup.CardDav.Entities;

/// <inheritdoc cref="ICard"/>
public class Card : ICard
{
    public string Uid { get; set; }

    public string ETag { get; set; }

    public object Tag { get; set; }
}
