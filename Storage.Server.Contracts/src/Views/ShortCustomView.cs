/*
 * Core fields of a saved view: name, icon, owner, optional entity it belongs to, type, order, and
 * default and private flags. CustomView extends it with a value, its JSON and a timestamp.
 */
namespace Storage.Server.Contracts.Views
{
  public class ShortCustomView
  {
    public long Id
    {
      get;
      set;
    }

    public string Name
    {
      get;
      set;
    }

    public long? IconId
    {
      get;
      set;
    }

    public long OwnerId
    {
      get;
      set;
    }

    public long? EntityId
    {
      get;
      set;
    }

    public EntityTypes EntityType
    {
      get;
      set;
    }

    public bool IsDefault
    {
      get;
      set;
    }

    public long Order
    {
      get;
      set;
    }

    public string Type
    {
      get;
      set;
    }

    public bool IsPrivate
    {
      get;
      set;
    }
  }
}
