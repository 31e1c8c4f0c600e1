/*
 * Handles login over HTTP by passing the request body to the authentication service and turning
 * its outcome into a status code. A result with Success true gives 200, Success false gives 400
 * with the same body, and a thrown exception gives 500.
 */
using CBT.Admin.Server.Services;
using CBT.Shared.DTOs;
using Microsoft.AspNetCore.Mvc;

namespace CBT.Admin.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
public class AuthController : ControllerBase
{
    private readonly IAuthenticationService _authService;
    private readonly ILogger<AuthController> _logger;

    public AuthController(IAuthenticationService authService, ILogger<AuthController> logger)
    {
        _authService = authService;
        _logger = logger;
    }

    [HttpPost("login")]
    public async Task<ActionResult<LoginResponse>> Login([FromBody] LoginRequest request)
    {
        try
        {
            var response = await _authService.AuthenticateAsync(request);

            if (response.Success)
            {
                return Ok(response);
            }

            return BadRequest(response);
        }
        catch (Exception ex)
        {
            // The exception detail goes only to the log. The caller gets a fixed message with
            // Success false, so every outcome has the same LoginResponse shape.
            _logger.LogError(ex, "Error during login");
            return StatusCode(500, new LoginResponse
            {
                Success = false,
                Message = "An error occurred during login"
            });
        }
    }
}
