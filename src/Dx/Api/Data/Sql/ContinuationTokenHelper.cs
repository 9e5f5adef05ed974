/*
 * Turns the last entity of a page into an opaque continuation token and back into named values,
 * which the paged repository read sends as stored-procedure parameters. A token is Base64 of a
 * UTF-8 JSON object whose keys become the parameter names.
 */
using Dx.Api.Domain;
using Dx.Api.Domain.Attributes;
using Dx.Api.Domain.Exceptions;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Dx.Api.Data.Sql;

public static class ContinuationTokenHelper
{
    public static string CreateToken<T>(T entity) where T : Entity
    {
        // Properties marked with ContinuationKeyAttribute, sorted by their Order, form the token;
        // each is stored as "{Name}Token", so CreatedDate becomes CreatedDateToken.
        var keyProperties = typeof(T)
            .GetProperties()
            .Where(p => p.GetCustomAttribute<ContinuationKeyAttribute>() != null )
            .OrderBy(p => p.GetCustomAttribute<ContinuationKeyAttribute>().Order)
            .ToList();

        // Do not use entity.Id if any keyProperties is set
        var tokenValues = new Dictionary<string, object?>()
        {
            { "ContinuationToken", entity.Id }
        };

        if (keyProperties.Any())
        {
            tokenValues = keyProperties.ToDictionary(
            p => $"{p.Name}Token",
            p => p.GetValue(entity));
        }

        var tokenJson = JsonSerializer.Serialize(tokenValues);
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(tokenJson));
    }

    public static Dictionary<string, object?> DecodeToken(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        try
        {
            var tokenJson = Encoding.UTF8.GetString(Convert.FromBase64String(token));
            // Types are recovered by trial: a string that parses as a Guid, or failing that as a
            // DateTime, comes back as that type, and every number comes back as a double, so an Id
            // of 42 decodes as 42.0.
            var tokenValues = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(tokenJson);

            // Convert JsonElement values to appropriate types
            return tokenValues.ToDictionary(
                kvp => kvp.Key,
                kvp => (object?)(
                    kvp.Value.ValueKind switch
                    {
                        JsonValueKind.String => Guid.TryParse(kvp.Value.GetString(), out var guid) ? guid :
                                               DateTime.TryParse(kvp.Value.GetString(), out var date) ? date :
                                               kvp.Value.GetString(),
                        JsonValueKind.Number => kvp.Value.GetDouble(),
                        _ => kvp.Value.ToString()
                    }
                )
            );
        }
        catch
        {
            // If decoding fails, throw an exception
            throw new BadRequestException("Invalid continuation token format");
        }
    }
}
