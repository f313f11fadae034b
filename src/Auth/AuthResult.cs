/*
 * Immutable record holding an email, optional name, an access token and an optional refresh token.
 */
namespace PrivaDor.Auth;

public record AuthResult(string Email, string? Name, string AccessToken, string? RefreshToken);
