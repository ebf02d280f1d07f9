/*
 * Declares reading and saving the WorkCalendar of one year, passed as an int, for the acting user.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Services.Projects
{
    public interface IWorkCalendarService
    {
        WorkCalendar Get(int year, User user);
        WorkCalendar Save(int year, SaveWorkCalendarRequest request, User user);
    }
}
