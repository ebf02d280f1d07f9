/*
 * Address split into a display name and a mailbox part, parsed from and written back to the
 * quoted-name, angle-bracket form.
 */
namespace Storage.Server.Contracts.Entities.Email;

public sealed class EmailMessageAddress
{
    public EmailMessageAddress()
    {
    }

    public EmailMessageAddress( string value )
    {
        var result = Parse( value );
        Name = result.Name;
        Address = result.Address;
    }

    public string Name { get; set; }
    public string Address { get; set; }

    /// <summary>
    /// Without a Name it returns Address alone. Otherwise it quotes the name and wraps the address
    /// in angle brackets.
    /// </summary>
    public override string ToString()
    {
        if(string.IsNullOrEmpty( Name ))
            return Address;
        return $"\"{Name}\" <{Address}>";
    }

    /// <summary>
    /// Splits on '&lt;'. Exactly two parts fill both fields, so "Ann" &lt;box&gt; gives Name Ann
    /// and Address box. Any other count keeps the whole input as Address with no Name. Null input
    /// throws.
    /// </summary>
    public static EmailMessageAddress Parse( string value )
    {
        ArgumentNullException.ThrowIfNull( value );
        var addr = new EmailMessageAddress { Address = value };
        var splitted = value.Split( '<' );
        if(splitted.Length != 2)
            return addr;
        var address = splitted[1].Replace( "<", "" ).Replace( ">", "" );
        addr.Address = address;
        var name = splitted[0].Replace( "\"", "" ).TrimEnd( ' ' );
        addr.Name = name;
        return addr;
    }
}
