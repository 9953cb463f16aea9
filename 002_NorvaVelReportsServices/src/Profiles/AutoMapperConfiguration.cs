/*
 * Builds one IMapper from the four AutoMapper profiles added here, so every entity and view-model
 * pair they map comes from a single shared configuration.
 */
using AutoMapper;
using Microsoft.Extensions.Logging;

namespace NorvaVel.Reports.Services.Profiles
{
	public class AutoMapperConfiguration
	{
		public static IMapper Create(ILoggerFactory loggerFactory)
		{
			MapperConfigurationExpression configuration = new MapperConfigurationExpression();
			configuration.AddProfile<ConnectionProfileMapper>();
			configuration.AddProfile<DataStoragesMapper>();
			configuration.AddProfile<SettingsMapper>();
			configuration.AddProfile<APIKeysProfileMapper>();
			return new MapperConfiguration(configuration).CreateMapper();
		}
	}
}
