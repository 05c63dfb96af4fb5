using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class InspectionByAssetResponseDto
    {
    }

    public class InspectionTypeAssetTypeDTO
    {
    }

    public class InspectionTypeProcessDto
    {
    }
}
