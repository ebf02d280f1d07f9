// Stand-in for the outside library Bsa.Msa (not served by any package registry): what a broker's
// serialization does to a message, done in process: every receiver gets its own copy, taken at publish time,
// and a message read as another type is converted field by field.

using Newtonsoft.Json;

namespace Bsa.Msa.RabbitMq.Publisher;

/// <summary>Copies and converts messages through JSON (Newtonsoft), as they would travel over a broker.</summary>
public static class MessageCopier
{
    private static readonly JsonSerializerSettings Settings = new()
    {
        TypeNameHandling = TypeNameHandling.Auto,
        PreserveReferencesHandling = PreserveReferencesHandling.Objects,
        ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        MissingMemberHandling = MissingMemberHandling.Ignore
    };

    /// <summary>
    /// A copy of <paramref name="message"/> as <paramref name="targetType"/>. Strings and values are passed as
    /// they are. When the message cannot go through JSON (streams, delegates…) and already is of the target
    /// type, the message itself is passed.
    /// </summary>
    public static object Copy(object message, Type targetType)
    {
        if (message == null)
        {
            return null;
        }

        targetType ??= message.GetType();
        var sourceType = message.GetType();
        if (message is string || sourceType.IsValueType)
        {
            return targetType.IsInstanceOfType(message) ? message : Convert(message, targetType);
        }

        try
        {
            return Convert(message, targetType);
        }
        catch (Exception) when (targetType.IsInstanceOfType(message))
        {
            return message;
        }
    }

    /// <summary>The message as <typeparamref name="T"/>: itself when it already is one, else a converted copy.</summary>
    public static T As<T>(object message)
    {
        if (message is T typed)
        {
            return typed;
        }

        return message == null ? default : (T)Convert(message, typeof(T));
    }

    private static object Convert(object message, Type targetType)
    {
        var json = JsonConvert.SerializeObject(message, message.GetType(), Settings);
        return JsonConvert.DeserializeObject(json, targetType, Settings);
    }
}
