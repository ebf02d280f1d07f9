using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Services.Impl.Emails.Tasks;

/// <summary>
/// Постраничный обход строк карты, привязанных к процессингу; для чтения каждой страницы открывается отдельная сессия БД.
/// </summary>
public sealed class EmailTasksMapCursor
{
    private readonly IEmailTasksMapRepository _repository;
    private readonly ISessionProvider _sessionProvider;
    private readonly int _pageSize;

    private Guid _processKey;

    /// <summary>
    /// Прочитанные, но ещё не выданные строки текущей страницы.
    /// </summary>
    private readonly Queue<EmailTasksMapItem> _page = new();
    /// <summary>
    /// Empty item means "from the start"; each page is read after the last item handed out.
    /// </summary>
    private EmailTasksMapItem _after = new EmailTasksMapItem();

    public EmailTasksMapCursor(IEmailTasksMapRepository repository, ISessionProvider sessionProvider, int pageSize)
    {
        _repository = repository;
        _sessionProvider = sessionProvider;
        // A page size of zero or less would read nothing, so it is raised to 1.
        _pageSize = Math.Max(1, pageSize);
    }

    /// <summary>
    /// Следующая привязанная к процессингу строка карты; <c>null</c> — обход закончен, курсор сброшен на начало.
    /// </summary>
    public async Task<EmailTasksMapItem?> NextAsync(Guid processKey, CancellationToken cancellationToken)
    {
        // Switching to another processing node starts its walk from the beginning.
        if (processKey != _processKey)
        {
            _processKey = processKey;
            Reset();
        }

        if (_page.Count == 0)
        {
            using var ctx = _sessionProvider.Get(null);
            var page = await _repository.GetBoundPageAsync(processKey, _after, _pageSize, ctx, cancellationToken).ConfigureAwait(false);
            if (page.Count == 0)
            {
                // An empty page ends the walk and rewinds, so the next call starts over.
                Reset();
                return null;
            }
            foreach (var item in page)
            {
                _page.Enqueue(item);
            }
        }

        _after = _page.Dequeue();
        return _after;
    }

    /// <summary>
    /// Сбрасывает курсор на начало.
    /// </summary>
    private void Reset()
    {
        _page.Clear();
        _after = new EmailTasksMapItem();
    }
}
