/*
 * Registers one AutoMapper map that copies GetPtwDetailsDTO members into PermitToWorkDBO by
 * matching names.
 */
using AutoMapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.Ptw;

namespace IncidentReporter.API.Helpers
{
    public class MappingProfile : Profile
    {
        public MappingProfile()
        {
            CreateMap<GetPtwDetailsDTO, PermitToWorkDBO>();
        }
    }
}
