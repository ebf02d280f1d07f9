// Stand-in for the outside library Bsa.Msa (not served by any package registry): the single shared bus that the
// project's services, handlers and commands take (assignable to IBusManager in the project's code).

namespace Bsa.Msa.RabbitMq.Core.Interfaces;

/// <summary>The program's one shared bus.</summary>
public interface ISingleRmqBus : IBusManager
{
}
