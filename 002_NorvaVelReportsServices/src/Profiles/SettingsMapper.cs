/*
 * Maps Settings to SettingsViewModel and, through ReverseMap, back again by matching member names.
 */
using AutoMapper;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Database.Entities;

namespace NorvaVel.Reports.Services.Profiles
{
    public class SettingsMapper : Profile
    {
        public SettingsMapper()
        {
            CreateMap<Settings, SettingsViewModel>().ReverseMap();
        }
    }
}
