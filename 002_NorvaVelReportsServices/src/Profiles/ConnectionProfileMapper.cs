/*
 * Registers a two-way AutoMapper map between ConnectionProfile entities and
 * ConnectionProfileViewModel through ReverseMap.
 */
using AutoMapper;
using NorvaVel.Reports.Core.Models.Connections;
using NorvaVel.Reports.Database.Entities;

namespace NorvaVel.Reports.Services.Profiles
{
	public class ConnectionProfileMapper : Profile
	{
		public ConnectionProfileMapper()
		{
			CreateMap<ConnectionProfile, ConnectionProfileViewModel>().ReverseMap();
		}
	}
}
