/*
 * Swashbuckle filters that shape the generated OpenAPI document. BasePathFilter sets the server
 * URL from swagger:path, and the auth and token filters add header parameters to actions that
 * carry a matching TypeFilter attribute. FileUploadOperation describes IFormFile parameters as a
 * multipart form, and Startup registers all five filters in AddSwaggerGen.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.OpenApi.Models;
using Serilog;
using Serilog.Events;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace BrataBex.FingerprintAPI
{
    public class BasePathFilter : IDocumentFilter
    {
        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext ctx)
        {
            // Trims slashes and adds one in front, so "/api/" gives the server URL "/api" and an
            // empty setting gives "/".
            var swaggerPath = Startup.ConfigurationRoot.GetValue<string>("swagger:path", "").TrimStart('/').TrimEnd('/');
            swaggerDoc.Servers = new List<OpenApiServer>
            {
                new OpenApiServer { Url = "/" + swaggerPath }
            };
        }
    }

    public class AuthFilterBase : IOperationFilter, IFilterMetadata
    {
        private readonly bool m_required = true;

        /// <summary>
        /// True documents the X-Authorization header as required and false as optional. The flag
        /// also picks which attribute name Apply looks for.
        /// </summary>
        protected AuthFilterBase(bool required)
        {
            m_required = required;
        }

        public void Apply(OpenApiOperation operation, OperationFilterContext ctx)
        {
            string name = "AuthFilter" + (m_required ? "" : "Opt");
            // Matches only TypeFilter attributes declared on the action method itself, by the
            // simple name of their implementation type: "AuthFilter" for the required variant and
            // "AuthFilterOpt" for the optional one.
            if (ctx.MethodInfo.GetCustomAttributes(typeof(Microsoft.AspNetCore.Mvc.TypeFilterAttribute), false).Any(f => (f as Microsoft.AspNetCore.Mvc.TypeFilterAttribute).ImplementationType.Name == name))
            {
                // The list is created when the operation has none yet.
                if (operation.Parameters == null)
                    operation.Parameters = new List<OpenApiParameter>();

                operation.Parameters.Add(new OpenApiParameter
                {
                    Name = "X-Authorization",
                    In = ParameterLocation.Header,
                    Description = "Bearer token for accessing this ressource",
                    Required = m_required
                });
            }
        }
    }

    public class AuthFilterOpt : AuthFilterBase
    {
        public AuthFilterOpt() : base(false)
        {

        }
    }

    public class AuthFilter : AuthFilterBase
    {
        public AuthFilter() : base(true)
        {

        }
    }

    public class SimpleTokenFilter : IOperationFilter, IFilterMetadata
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext ctx)
        {
            string name = "SimpleTokenFilter";
            // Same lookup as AuthFilterBase but for "SimpleTokenFilter", and the X-Token header is
            // always documented as optional.
            if (ctx.MethodInfo.GetCustomAttributes(typeof(Microsoft.AspNetCore.Mvc.TypeFilterAttribute), false).Any(f => (f as Microsoft.AspNetCore.Mvc.TypeFilterAttribute).ImplementationType.Name == name))
            {
                if (operation.Parameters == null)
                    operation.Parameters = new List<OpenApiParameter>();

                operation.Parameters.Add(new OpenApiParameter
                {
                    Name = "X-Token",
                    In = ParameterLocation.Header,
                    Description = "Token for secured endpoints",
                    Required = false
                });
            }
        }
    }

    public class FileUploadOperation : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            // Collects the names of parameters typed exactly IFormFile, so other types such as
            // collections of files are not matched.
            var fileParams = context.MethodInfo.GetParameters()
                              .Where(p => p.ParameterType == typeof(IFormFile))
                              .Select(p => p.Name)
                              .ToList();

            if (fileParams.Any())
            {
                // Replaces any generated request body with a multipart schema that has one binary
                // string property per file parameter; for example, a parameter named photo yields
                // the property "photo".
                operation.RequestBody = new OpenApiRequestBody
                {
                    Content =
                    {
                        ["multipart/form-data"] = new OpenApiMediaType()
                        {
                            Schema = new OpenApiSchema
                            {
                                Type = "object",
                                Properties = fileParams.ToDictionary(
                                    name => name,
                                    name => new OpenApiSchema
                                    {
                                        Type = "string",
                                        Format = "binary"
                                    }),
                            }
                        }
                    }
                };
            }
        }
    }
}
