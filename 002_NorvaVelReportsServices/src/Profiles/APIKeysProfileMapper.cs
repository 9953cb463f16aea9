/*
 * Registers a two-way AutoMapper map between the APIKeys entity and APIKeysViewModel.
 */
using AutoMapper;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Database.Entities;

namespace NorvaVel.Reports.Services.Profiles
{
	public class APIKeysProfileMapper : Profile
	{
		public APIKeysProfileMapper()
		{
			CreateMap<APIKeys, APIKeysViewModel>().ReverseMap();
		}
	}
}
