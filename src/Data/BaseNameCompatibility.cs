/*
 * Supplies custom table names for the four plugin entities, each formed by prepending
 * ZendeskDefaults.TablePrefix to a name, and declares no column-name overrides.
 */
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Misc.Zendesk.Data;

public class BaseNameCompatibility : INameCompatibility
{
    /// <summary>
    /// Expression-bodied, so every read builds a new dictionary.
    /// </summary>
    public Dictionary<Type, string> TableNames => new()
    {
        {typeof(ZendeskCustomerLink), ZendeskDefaults.TablePrefix + ZendeskNames.CustomerLinkTable},
        {typeof(ZendeskTicketLink), ZendeskDefaults.TablePrefix + ZendeskNames.TicketLinkTable},
        {typeof(ZendeskLog), ZendeskDefaults.TablePrefix + "Log"},
        {typeof(ZendeskState), ZendeskDefaults.TablePrefix + "State"},
    };

    public Dictionary<(Type, string), string> ColumnName => new()
    {
    };
}
