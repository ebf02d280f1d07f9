using Bsa.Msa.RabbitMq.Core.Interfaces;

namespace Storage.Server.Services.Impl.Rabbits;

/// <summary>
/// Общая шина, которая при инфраструктурной ошибке RabbitMQ переподключается и повторяет операцию
/// один раз (см. ResilientSingleRmqBus).
/// </summary>
public interface IResilientSingleRmqBus : ISingleRmqBus
{
}
