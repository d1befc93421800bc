// A stand-in for the CalraTor licence service, which cannot be had here. It serves the paths
// HttpLicenseClient calls and refuses every one with the service's JSON error shape
// {"code", "message"}: a key is never recognised, an activation is never known. It issues no token.
var app = WebApplication.CreateBuilder(args).Build();
var api = app.MapGroup("/api/calrator/v1");

api.MapPost("/activations", () =>
    Refuse(StatusCodes.Status400BadRequest, "invalid_key", "That licence key was not recognised."));
api.MapPost("/activations/{id}/refresh", (string id, HttpRequest request) => Unknown(id, request));
api.MapDelete("/activations/{id}", (string id, HttpRequest request) => Unknown(id, request));
api.MapPost("/activations/{id}/usage", (string id, HttpRequest request) => Unknown(id, request));

app.Run();

// A call without a bearer token is refused as such; with one, the activation is unknown.
static IResult Unknown(string id, HttpRequest request) =>
    request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal)
        ? Refuse(StatusCodes.Status404NotFound, "unknown_activation", $"Activation {id} is not known to the licence service.")
        : Refuse(StatusCodes.Status401Unauthorized, "bad_token", "The licence token is missing or not valid.");

static IResult Refuse(int status, string code, string message) =>
    Results.Json(new { code, message }, statusCode: status);
