using Storage.Server.Services.Emails;

namespace Storage.Server.Services.Impl.Emails;

public sealed partial class EmailService : IEmailService {
}
