/*
 * Configures AutoMapper to turn a DataStorage entity into a DataStorageViewModel. It flattens the
 * related role, user, report and view-role data into plain fields, and derives flags and dates
 * from the entity's values.
 */
using System;
using AutoMapper;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Database.Entities;

namespace NorvaVel.Reports.Services.Profiles
{
    public class DataStoragesMapper : Profile
    {
        public DataStoragesMapper()
        {
            // IsRole depends only on RoleId being set, and IsDownloadable only on ExportFileType
            // being non-empty. Neither flag checks the navigation objects.
            CreateMap<DataStorage, DataStorageViewModel>()
              .ForMember(s => s.IsRole, d => d.MapFrom(src => src.RoleId != null))
              .ForMember(s => s.IsDownloadable, d => d.MapFrom(src => !string.IsNullOrEmpty(src.ExportFileType)))
              .ForMember(s => s.RoleName, d => d.MapFrom(src => src.Role == null ? null : src.Role.Name))
              .ForMember(s => s.UserName, d => d.MapFrom(src => src.User == null ? null : src.User.UserName))
              .ForMember(s => s.ReportName, d => d.MapFrom(src => src.Report == null ? null : src.Report.Name))
              .ForMember(s => s.ConnectionProfileId, d => d.MapFrom(src => src.ViewRoles == null ? (int?)null : src.ViewRoles.ConnectionProfileId))
              .ForMember(s => s.ConnectionProfileName, d => d.MapFrom(src => src.ViewRoles == null ? "N/A" : src.ViewRoles.ConnectionProfile.ProfileName))
              .ForMember(s => s.ScheduleSubject, d => d.MapFrom(src => ScheduleAttribution.ReadScheduleSubject(src.StampHash)))
              .ForMember(s => s.ExpirationDate, d => d.MapFrom(src => src.ViewRoles != null && src.ViewRoles.Expiration.HasValue ? (DateTime?)src.CreationDate.AddDays(src.ViewRoles.Expiration.Value) : null));
        }
    }
}
