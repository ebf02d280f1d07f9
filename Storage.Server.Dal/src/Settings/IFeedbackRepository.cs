/*
 * Declares saving a feedback entry and querying entries by a request object.
 */
using System.Collections.Generic;

namespace Storage.Server.Dal.Settings;

public interface IFeedbackRepository
{
    Feedback Save(Feedback entity);

    List<Feedback> Get(FeedbackRequest entity);
}
