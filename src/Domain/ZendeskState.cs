/*
 * Stores one named string value per store, with an update timestamp.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.Zendesk.Domain;

public class ZendeskState : BaseEntity
{
    public int StoreId { get; set; }

    public string Name { get; set; }

    public string Value { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}
