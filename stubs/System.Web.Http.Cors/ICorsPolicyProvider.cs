// Stand-in for Microsoft.AspNet.WebApi.Cors (assembly System.Web.Http.Cors). The API answers CORS
// itself (IncidentReporter.API.Handlers.CorsHandler); its code only imports this namespace and names
// the provider type, so the type carries no members.
namespace System.Web.Http.Cors
{
    public interface ICorsPolicyProvider
    {
    }
}
