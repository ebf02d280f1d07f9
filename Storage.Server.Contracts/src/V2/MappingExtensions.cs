/*
 * Converts the company and employee view types to and from their flat entity forms using extension
 * methods. Company keeps its details in a nested CompanyInfo, while CompanyEntity holds them
 * inline; Employee has GeoId and LanguageSkills, which EmployeeEntity lacks. The entity-to-view
 * methods return null for null input, but the view-to-entity methods read src directly.
 */
using System;

namespace Storage.Server.Contracts.V2
{
    public static class MappingExtensions
    {
        /// <summary>
        /// OwnersList and CompanyInfo.ActivityCategories are not copied, and CreatorId stays 0. If
        /// CompanyInfo is null, Created falls back to the current UTC time and Description,
        /// WorkTimeBegin and WorkTimeEnd all become null. A null src throws on its first property
        /// read.
        /// </summary>
        public static Companies.CompanyEntity ToCompanyEntity(this Companies.Company src)
        {
            return new Companies.CompanyEntity()
            {
                CompanyId = src.CompanyId,
                CompanyName = src.CompanyName,
                Created = src.CompanyInfo?.Created ?? DateTime.UtcNow,
                Description = src.CompanyInfo?.Description,
                WorkTimeBegin = src.CompanyInfo?.WorkTimeBegin,
                WorkTimeEnd = src.CompanyInfo?.WorkTimeEnd
            };
        }

        /// <summary>
        /// Always builds a new CompanyInfo, even when every detail is empty, so the result's
        /// CompanyInfo is never null. OwnersList and ActivityCategories stay null, and CreatorId is
        /// dropped.
        /// </summary>
        public static Companies.Company ToCompany(this Companies.CompanyEntity src)
        {
            if (src == null)
                return null;

            return new Companies.Company()
            {
                CompanyId = src.CompanyId,
                CompanyName = src.CompanyName,
                CompanyInfo = new Companies.CompanyInfo()
                {
                    Description = src.Description,
                    WorkTimeBegin = src.WorkTimeBegin,
                    WorkTimeEnd = src.WorkTimeEnd,
                    Created = src.Created
                }
            };
        }

        /// <summary>
        /// GeoId and LanguageSkills have no target field and are lost. A null src throws instead of
        /// returning null.
        /// </summary>
        public static Companies.EmployeeEntity ToEmployeeEntity(this Companies.Employee src)
        {
            return new Companies.EmployeeEntity()
            {
                EmployeeId = src.EmployeeId,
                ChatUserId = src.ChatUserId,
                EmployeeName = src.EmployeeName,
                EmployeeStatus = src.EmployeeStatus,
                EmployeeType = src.EmployeeType,
                Vehicle = src.Vehicle,
                Gender = src.Gender,
                Position = src.Position,
                Role = src.Role,
                YearsOfExperience = src.YearsOfExperience
            };
        }

        /// <summary>
        /// LanguageSkills starts as an empty list rather than null, and GeoId is left at 0, so a
        /// round trip through EmployeeEntity loses both.
        /// </summary>
        public static Companies.Employee ToEmployee(this Companies.EmployeeEntity src)
        {
            if (src == null)
                return null;

            return new Companies.Employee()
            {
                EmployeeId = src.EmployeeId,
                EmployeeName = src.EmployeeName,
                ChatUserId = src.ChatUserId,
                EmployeeStatus = src.EmployeeStatus,
                Role = src.Role,
                Vehicle = src.Vehicle,
                YearsOfExperience = src.YearsOfExperience,
                Gender = src.Gender,
                EmployeeType = src.EmployeeType,
                Position = src.Position,
                LanguageSkills = new System.Collections.Generic.List<Companies.LanguageSkill>()
            };
        }
    }
}
