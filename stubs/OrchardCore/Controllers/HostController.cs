// Stand-in for the pages of OrchardCore's host that the modules plug into: sign-in (the administrator
// from the settings, or an external scheme), the external login callback, sign-out, the user's own
// profile, the admin site settings page of a group, and the rules page.
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OrchardCore.DisplayManagement.Handlers;
using OrchardCore.DisplayManagement.ModelBinding;
using OrchardCore.DisplayManagement.Views;
using OrchardCore.Rules;
using OrchardCore.Settings;
using OrchardCore.Users;
using OrchardCore.Users.Handlers;
using OrchardCore.Users.Models;
using OrchardCore.Users.Services;

namespace OrchardCore.Controllers;

public class HostController : Controller, IUpdateModel
{
    private readonly UserManager<IUser> _userManager;
    private readonly IConfiguration _configuration;

    public HostController(UserManager<IUser> userManager, IConfiguration configuration)
    {
        _userManager = userManager;
        _configuration = configuration;
    }

    [HttpGet("/")]
    public IActionResult Index() => View();

    [HttpGet("/Login")]
    public async Task<IActionResult> Login(string returnUrl)
    {
        ViewBag.ReturnUrl = returnUrl;
        var schemes = await HttpContext.RequestServices.GetRequiredService<IAuthenticationSchemeProvider>().GetAllSchemesAsync();
        return View(schemes.Where(s => !string.IsNullOrEmpty(s.DisplayName)).ToList());
    }

    [HttpPost("/Login")]
    public async Task<IActionResult> Login(string userName, string password, string returnUrl)
    {
        // Only the administrator named in configuration can sign in here, and the password is
        // compared with the configured value; OrchardCore's login checks the password against the
        // hash stored for the user.
        if (userName == _configuration["OrchardCore:Admin:UserName"] && password == _configuration["OrchardCore:Admin:Password"]
            && await _userManager.FindByNameAsync(userName) is User user)
        {
            await SignInAsync(user);
            return LocalRedirect(returnUrl ?? "/");
        }
        ModelState.AddModelError("", "Неверное имя пользователя или пароль");
        return await Login(returnUrl);
    }

    [HttpPost("/ExternalLogin")]
    public IActionResult ExternalLogin(string provider, string returnUrl)
    {
        var properties = new AuthenticationProperties { RedirectUri = Url.Action(nameof(ExternalLoginCallback), new { returnUrl }) };
        properties.Items["LoginProvider"] = provider;
        return Challenge(properties, provider);
    }

    /// <summary>Finds the user linked to the external login or creates and links one, lets the
    /// external login handlers update him from the external claims, and signs him in.</summary>
    [HttpGet("/ExternalLoginCallback")]
    public async Task<IActionResult> ExternalLoginCallback(string returnUrl)
    {
        var result = await HttpContext.AuthenticateAsync(IdentityConstants.ExternalScheme);
        if (!result.Succeeded || !result.Properties.Items.TryGetValue("LoginProvider", out var provider))
        {
            return RedirectToAction(nameof(Login));
        }
        var key = result.Principal.FindFirstValue(ClaimTypes.NameIdentifier);
        if (await _userManager.FindByLoginAsync(provider, key) is not User user)
        {
            user = new User { UserName = $"{provider}-{key}", Email = result.Principal.FindFirstValue(ClaimTypes.Email) };
            await _userManager.CreateAsync(user);
            await _userManager.AddLoginAsync(user, new UserLoginInfo(provider, key, provider));
        }
        var claims = result.Principal.Claims.Select(c => new SerializableClaim { Type = c.Type, Value = c.Value }).ToList();
        foreach (var handler in HttpContext.RequestServices.GetServices<IExternalLoginEventHandler>())
        {
            await handler.UpdateUserAsync(new UpdateUserContext(user, provider, claims, user.Properties));
        }
        await _userManager.UpdateAsync(user);
        await HttpContext.SignOutAsync(IdentityConstants.ExternalScheme);
        await SignInAsync(user);
        return LocalRedirect(returnUrl ?? "/");
    }

    [HttpPost("/Logout")]
    public async Task<IActionResult> Logout()
    {
        await HttpContext.SignOutAsync(IdentityConstants.ApplicationScheme);
        return LocalRedirect("/");
    }

    [Authorize, HttpGet("/Profile")]
    public async Task<IActionResult> Profile() => await UserEditor(false);

    [Authorize, HttpPost("/Profile")]
    public async Task<IActionResult> ProfilePost() => await UserEditor(true);

    [Authorize, HttpGet("/Admin/Settings/{groupId}")]
    public async Task<IActionResult> Settings(string groupId) => await SiteEditor(groupId, false);

    [Authorize, HttpPost("/Admin/Settings/{groupId}")]
    public async Task<IActionResult> SettingsPost(string groupId) => await SiteEditor(groupId, true);

    /// <summary>Each registered rule condition with its shapes, and whether it holds for the current user.</summary>
    [HttpGet("/Admin/Rules")]
    public async Task<IActionResult> Rules()
    {
        var rules = new List<(string Name, bool Holds, List<ShapeView> Shapes)>();
        foreach (var rule in HttpContext.RequestServices.GetServices<RuleDescriptor>())
        {
            var condition = (Condition)Activator.CreateInstance(rule.Condition);
            var evaluator = (IConditionEvaluator)HttpContext.RequestServices.GetRequiredService(rule.Evaluator);
            var shapes = new List<ShapeView>();
            foreach (var driver in HttpContext.RequestServices.GetServices<IDisplayDriver<Condition>>())
            {
                var display = await driver.BuildDisplayAsync(condition);
                var editor = await driver.BuildEditorAsync(condition, new BuildEditorContext(null, this));
                foreach (var (result, displayType) in new[] { (display, "Thumbnail"), (display, "Summary"), (editor, "Edit") })
                {
                    shapes.AddRange(result == null ? [] : await result.BuildAsync(displayType, null));
                }
            }
            rules.Add((condition.Name, await evaluator.EvaluateAsync(condition), shapes));
        }
        return View(rules);
    }

    private async Task<IActionResult> UserEditor(bool update)
    {
        var user = (User)await _userManager.GetUserAsync(User);
        var shapes = await BuildEditorAsync(user, null, update);
        if (update && ModelState.IsValid)
        {
            await _userManager.UpdateAsync(user);
        }
        return View("Editor", shapes);
    }

    private async Task<IActionResult> SiteEditor(string groupId, bool update)
    {
        var siteService = HttpContext.RequestServices.GetRequiredService<ISiteService>();
        var site = await siteService.LoadSiteSettingsAsync();
        var shapes = await BuildEditorAsync(site, groupId, update);
        if (update && ModelState.IsValid)
        {
            await siteService.UpdateSiteSettingsAsync(site);
        }
        return View("Editor", shapes);
    }

    private async Task<List<ShapeView>> BuildEditorAsync<TModel>(TModel model, string groupId, bool update)
    {
        var context = new BuildEditorContext(groupId, this);
        var shapes = new List<ShapeView>();
        foreach (var driver in HttpContext.RequestServices.GetServices<IDisplayDriver<TModel>>())
        {
            var result = update ? await driver.UpdateEditorAsync(model, context) : await driver.BuildEditorAsync(model, context);
            shapes.AddRange(result == null ? [] : await result.BuildAsync("", groupId));
        }
        return shapes;
    }

    private async Task SignInAsync(User user)
    {
        var identity = new ClaimsIdentity(IdentityConstants.ApplicationScheme, ClaimTypes.Name, ClaimTypes.Role);
        identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, user.UserId));
        identity.AddClaim(new Claim(ClaimTypes.Name, user.UserName));
        user.RoleNames.ForEach(role => identity.AddClaim(new Claim(ClaimTypes.Role, role)));
        foreach (var provider in HttpContext.RequestServices.GetServices<IUserClaimsProvider>())
        {
            await provider.GenerateAsync(user, identity);
        }
        await HttpContext.SignInAsync(IdentityConstants.ApplicationScheme, new ClaimsPrincipal(identity));
    }
}
