/*
 * Handles cloud organization administration over HTTP: user and group changes, organization
 * creation, lookup, editing, erasure and usage reports. The file also holds the factory and
 * authentication implementations plugged into the controller. User and group actions all go
 * through RunAuthenticationOperation, which logs the request, checks the token, resolves the
 * organization's ICloudSEIDProvider and runs a lambda against it. The other actions check the
 * token first, call one of the injected services, and turn exceptions into an ErrorResponse with
 * code "ApiError" after logging the message and, at debug level, the stack trace. Every reply is a
 * JSON body, and failures are distinguished by the error code in it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using Codice.LogWrapper;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.CloudApi.Models.Requests;
using WebAdmin.CloudApi.Models.Responses;

using ErrorResponse = WebAdmin.CloudApi.Models.Responses.ErrorResponse;

namespace WebAdmin.CloudApi.Controllers
{
  /// <summary>
  /// All seven services arrive through the constructor and are held in readonly fields; only the
  /// logger is static and shared by every instance.
  /// </summary>
  [Area("CloudApi")]
  public class CloudOrganizationController : Controller
  {
    [HttpPut]
    public IActionResult CreateUser(
        [FromRoute] string organization,
        [FromRoute] string userName,
        [FromBody] UserOperationRequest request)
    {
      // The lambda reads request.EncryptedPassword only when RunAuthenticationOperation invokes it
      // inside its try, so a missing body ends up as an ApiError reply rather than an unhandled
      // exception.
      return RunAuthenticationOperation(
          sidProvider => sidProvider.CreateUser(userName, request.EncryptedPassword),
          "CreateUser",
          organization,
          userName);
    }

    [HttpDelete]
    public IActionResult DeleteUser(
        [FromRoute] string organization,
        [FromRoute] string userName)
    {
      return RunAuthenticationOperation(
          sidProvider => sidProvider.DeleteUser(userName),
          "DeleteUser",
          organization,
          userName);
    }

    [HttpPatch]
    public IActionResult UpdateUser(
        [FromRoute] string organization,
        [FromRoute] string userName,
        [FromBody] UserOperationRequest request)
    {
      return RunAuthenticationOperation(
          sidProvider => sidProvider.UpdatePassword(userName, request.EncryptedPassword),
          "UpdateUser",
          organization,
          userName);
    }

    [HttpPut]
    public IActionResult CreateGroup(
        [FromRoute] string organization,
        [FromRoute] string groupName)
    {
      return RunAuthenticationOperation(
          sidProvider => sidProvider.CreateGroup(groupName),
          "CreateGroup",
          organization,
          groupName);
    }

    [HttpDelete]
    public IActionResult DeleteGroup(
        [FromRoute] string organization,
        [FromRoute] string groupName)
    {
      return RunAuthenticationOperation(
          sidProvider => sidProvider.DeleteGroup(groupName),
          "DeleteGroup",
          organization,
          groupName);
    }

    [HttpPatch]
    public IActionResult RenameGroup(
        [FromRoute] string organization,
        [FromRoute] string groupName,
        [FromBody] GroupOperationRequest request)
    {
      return RunAuthenticationOperation(
          sidProvider => sidProvider.RenameGroup(groupName, request.NewName),
          "RenameGroup",
          organization,
          groupName);
    }

    [HttpPost]
    public IActionResult AddUserToGroup(
        [FromRoute] string organization,
        [FromRoute] string groupName,
        [FromRoute] string userName)
    {
      // The extra-info string only feeds the log line; "(dev) + ana" means user ana is being added
      // to group dev.
      return RunAuthenticationOperation(
          sidProvider => sidProvider.AddUserToGroup(groupName, userName),
          "AddUserToGroup",
          organization,
          "(" + groupName + ") + " + userName);
    }

    [HttpDelete]
    public IActionResult RemoveUserFromGroup(
        [FromRoute] string organization,
        [FromRoute] string groupName,
        [FromRoute] string userName)
    {
      // A minus sign in the log text marks a removal, mirroring the plus sign used by
      // AddUserToGroup.
      return RunAuthenticationOperation(
          sidProvider => sidProvider.RemoveUserFromGroup(groupName, userName),
          "RemoveUserFromGroup",
          organization,
          "(" + groupName + ") - " + userName);
    }

    [HttpPost]
    public IActionResult AddGroupToGroup(
        [FromRoute] string organization,
        [FromRoute] string groupName,
        [FromRoute] string childGroupName)
    {
      return RunAuthenticationOperation(
          sidProvider => sidProvider.AddGroupToGroup(groupName, childGroupName),
          "AddGroupToGroup",
          organization,
          "(" + groupName + ") + " + childGroupName);
    }

    [HttpDelete]
    public IActionResult RemoveGroupFromGroup(string organization, string groupName, string childGroupName)
    {
      return RunAuthenticationOperation(
          sidProvider => sidProvider.RemoveGroupFromGroup(groupName, childGroupName),
          "RemoveGroupFromGroup",
          organization,
          "(" + groupName + ") - " + childGroupName);
    }

    [HttpPost]
    public IActionResult CalculateOrganizationsUsage(
        [FromBody] CalculateOrganizationsUsageRequest request,
        [FromQuery] string fieldsList)
    {
      // Here the token is checked before the null body and outside any try, the reverse of the
      // lock and merge controllers.
      if (!mRequestAuthentication.FromContext(HttpContext))
        return Json(new ErrorResponse("Unauthorized", "Invalid token"));

      if (request == null)
        return Json(new ErrorResponse("InvalidInput", "Invalid null request object"));

      // Names are trimmed and deduplicated ignoring case, keeping the first spelling: [" Acme",
      // "acme ", "Beta"] becomes ["Acme", "Beta"].
      List<string> organizationNames = request == null ? null : 
          request.OrganizationNames.Select(name => name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        
      // The dictionary uses the default case-sensitive comparer, but the names were already made
      // distinct ignoring case, so the Add calls below cannot collide.
      var orgUsages = new Dictionary<string, CalculateOrganizationsUsageResponse.OrganizationUsage>(organizationNames.Count);

      // The field selection is parsed once and applied to every organization in the loop.
      UsageFields.Values fields = ParseFieldsList(fieldsList);

      foreach (string orgName in organizationNames)
      {
        mLog.InfoFormat("Calculating usage for organization '{0}' (fields: '{1}')", orgName, fieldsList);

        // Each organization gets its own try, so one failure does not stop the rest and every
        // requested name still gets a key in the result.
        try
        {
          orgUsages.Add(orgName, mOrganizationUsage.Get(orgName, fields));
        }
        catch (Exception ex)
        {
          mLog.ErrorFormat("Unable to retrieve usage for organization '{0}' (fields: '{1}'): {2}",
           orgName, fieldsList, ex.Message);
          mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

          // A null value is how the response marks an organization whose usage could not be
          // computed.
          orgUsages.Add(orgName, null);
        }
      }

      return Json(new CalculateOrganizationsUsageResponse()
      {
        OrganizationUsages = orgUsages
      });
    }

    [HttpPost]
    public IActionResult CreateOrganization(
        [FromBody] CreateOrganizationRequest request,
        [FromQuery] bool addFromFileSystem)
    {
      if (!mRequestAuthentication.FromContext(HttpContext))
        return Json(new ErrorResponse("Unauthorized", "Invalid token"));

      if (request == null)
        return Json(new ErrorResponse("InvalidInput", "Invalid request object"));

      // The ID is a uint, so zero is the only value that needs rejecting here.
      if (request.Id == 0)
        return Json(new ErrorResponse("InvalidInput", "ID must be greater than 0"));

      // Trimming happens before the emptiness check, so a name made only of spaces is rejected;
      // the null-conditional keeps a null name null.
      request.OrganizationName = request.OrganizationName?.Trim();

      if (string.IsNullOrEmpty(request.OrganizationName))
        return Json(new ErrorResponse("InvalidInput", "Name cannot be empty"));

      // An owner is required only when a new organization is actually created or added from disk;
      // registration alone does not need one.
      if (!request.OnlyRegister && string.IsNullOrEmpty(request.Owner))
        return Json(new ErrorResponse("InvalidInput", "Owner cannot be empty"));

      if (addFromFileSystem && string.IsNullOrEmpty(request.SourcePath))
        return Json(new ErrorResponse("InvalidInput", "SourcePath cannot be empty"));

      // Precedence is register, then add from disk, then create. A request with OnlyRegister true
      // and addFromFileSystem true is registered, but it still needs a SourcePath to pass the
      // check above.
      if (request.OnlyRegister)
        return RegisterOrganization(request.Id, request.OrganizationName);

      if (addFromFileSystem)
        return AddOrganizationFromDisk(request.Id, request.OrganizationName, request.SourcePath);

      return CreateNewOrganization(request.Id, request.OrganizationName, request.Owner);
    }

    [HttpGet]
    public IActionResult GetOrganization([FromRoute] string organization)
    {
      if (!mRequestAuthentication.FromContext(HttpContext))
        return Json(new ErrorResponse("Unauthorized", "Invalid token"));

      try
      {
        // Whatever IGetOrganizationInfo returns is serialized as is; a lookup failure is reported
        // through the exception path.
        return Json(mGetOrganization.Get(organization));
      }
      catch (Exception ex)
      {
        mLog.ErrorFormat("Unable to get organization info with name '{0}'", organization);
        mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

        return Json(new ErrorResponse("ApiError", ex.Message));
      }
    }

    [HttpPost]
    public IActionResult CalculateOrganizationsUsageSummary([FromBody] CalculateOrganizationsUsageRequest request)
    {
      if (!mRequestAuthentication.FromContext(HttpContext))
        return Json(new ErrorResponse("Unauthorized", "Invalid token"));

      if (request == null)
        return Json(new ErrorResponse("InvalidInput", "Invalid null request object"));

      List<string> organizationNames = request == null ? null :
          request.OrganizationNames.Select(name => name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

      // Used only for logging; ["a", "b"] becomes "'a', 'b'".
      string orgNamesStr = string.Join(", ", organizationNames.Select(name => "'" + name + "'"));

      mLog.InfoFormat("Calculating usage summary for organizations {0}", orgNamesStr);

      try
      {
        // The summary is computed in a single call, so unlike CalculateOrganizationsUsage, one
        // failing organization fails the whole request.
        return Json(mOrganizationUsage.GetSummary(organizationNames));
      }
      catch (Exception ex)
      {
        mLog.ErrorFormat("Unable to retrieve usage summary for organizations {0}: {1}", orgNamesStr, ex.Message);
        mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

        return Json(new ErrorResponse("ApiError", ex.Message));
      }
    }

    [HttpGet]
    public IActionResult GetOrganizationUsage([FromRoute] string organization)
    {
      if (!mRequestAuthentication.FromContext(HttpContext))
        return Json(new ErrorResponse("Unauthorized", "Invalid token"));

      mLog.InfoFormat("Calculating usage for organization '{0}'", organization);

      try
      {
        // The per-repository breakdown comes entirely from IOrganizationUsage; this action only
        // authenticates, logs and wraps errors.
        return Json(mOrganizationUsage.GroupedByRepo(organization));
      }
      catch (Exception ex)
      {
        mLog.ErrorFormat("Unable to retrieve usage for organization '{0}': {1}", organization, ex.Message);
        mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

        return Json(new ErrorResponse("ApiError", ex.Message));
      }
    }

    [HttpPatch]
    public IActionResult Edit(
        [FromRoute] string organization,
        [FromBody] EditOrganizationRequest request)
    {
      if (!mRequestAuthentication.FromContext(HttpContext))
        return Json(new ErrorResponse("Unauthorized", "Invalid token"));

      try
      {
        // The edit request is handed on whole, and the service's result is returned to the client.
        return Json(mEditOrganization.Edit(organization, request));
      }
      catch (Exception ex)
      {
        mLog.ErrorFormat("Unable to edit organization '{0}' (new name '{1}', new status '{2}'): {3}",
           organization, request.NewName, request.Status, ex.Message);
        mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

        return Json(new ErrorResponse("ApiError", ex.Message));
      }
    }

    [HttpDelete]
    public IActionResult Erase(
        [FromRoute] string organization,
        [FromQuery] string confirm)
    {
      if (!mRequestAuthentication.FromContext(HttpContext))
        return Json(new ErrorResponse("Unauthorized", "Invalid token"));

      try
      {
        // The confirm value is passed on unchanged; this action does no check of its own on it.
        return Json(mEraseOrganization.Erase(organization, confirm));
      }
      catch (Exception ex)
      {
        mLog.ErrorFormat("Unable to erase organization '{0}': {1}", organization, ex.Message);
        mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

        return Json(new ErrorResponse("ApiError", ex.Message));
      }
    }

    /// <summary>
    /// This helper and the two below share one shape: call the INewOrganization method, send an
    /// empty ErrorResponse on success, and otherwise log the arguments and return ApiError.
    /// </summary>
    IActionResult CreateNewOrganization(uint id, string organizationName, string owner)
    {
      try
      {
        mNewOrganization.CreateNew(id, organizationName, owner);
        return Json(new ErrorResponse());
      }
      catch (Exception ex)
      {
        mLog.ErrorFormat(
            "Unable to create organization '{0}' with ID {1} and owner '{2}': {3}",
            organizationName, id, owner, ex.Message);

        mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

        return Json(new ErrorResponse("ApiError", ex.Message));
      }
    }

    IActionResult RegisterOrganization(uint id, string organizationName)
    {
      try
      {
        mNewOrganization.RegisterExisting(id, organizationName);
        return Json(new ErrorResponse());
      }
      catch (Exception ex)
      {
        mLog.ErrorFormat(
            "Unable to register organization '{0}' with ID {1}: {2}",
            organizationName, id, ex.Message);

        mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

        return Json(new ErrorResponse("ApiError", ex.Message));
      }
    }

    IActionResult AddOrganizationFromDisk(uint id, string organizationName, string sourcePath)
    {
      try
      {
        mNewOrganization.AddFromDisk(id, organizationName, sourcePath);
        return Json(new ErrorResponse());
      }
      catch (Exception ex)
      {
        mLog.ErrorFormat(
            "Unable to add organization '{0}' with ID {1} from path '{2}': {3}",
            organizationName, id, sourcePath, ex.Message);

        mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

        return Json(new ErrorResponse("ApiError", ex.Message));
      }
    }

    /// <summary>
    /// The request is logged before authentication, so rejected calls also leave a trace. A null
    /// provider becomes OrganizationNotFound instead of an exception, and the lambda runs only once
    /// the token and the provider are both valid.
    /// </summary>
    IActionResult RunAuthenticationOperation(
        Action<ICloudSEIDProvider> operation,
        string operationName,
        string organization,
        string extraInfo)
    {
      mLog.InfoFormat("Received new '{0}' request for organization '{1}': {2}",
         operationName, organization, extraInfo);

      try
      {
        if (!mRequestAuthentication.FromContext(HttpContext))
          return Json(new ErrorResponse("Unauthorized", "Invalid token"));

        ICloudSEIDProvider sidProvider = mProviderFactory.GetAuthProvider(organization);

        if (sidProvider == null)
          return Json(new ErrorResponse("OrganizationNotFound", "Organization '" + organization + "' not found"));

        operation.Invoke(sidProvider);
        return Json(new ErrorResponse());
      }
      catch (Exception e)
      {
        // The warning records only the operation name; the exception message goes back to the
        // client, and the stack trace is written only at debug level.
        mLog.WarnFormat("There was an error processing Cloud Organization request '{0}'", operationName);
        mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, e.StackTrace);

        return Json(new ErrorResponse("ApiError", e.Message));
      }
    }

    /// <summary>
    /// Null selects all fields and an empty string selects none. Otherwise the comma-separated
    /// names are trimmed and matched ignoring case, and unknown names are ignored: " UsersInfo ,
    /// foo" gives UsersInfo only, while ",," gives None.
    /// </summary>
    static UsageFields.Values ParseFieldsList(string fieldsList)
    {
      if (fieldsList == null)
        return UsageFields.Values.All;

      var fields = UsageFields.Values.None;

      if (fieldsList == string.Empty)
        return fields;

      string[] fieldsArray = fieldsList.Split(',', StringSplitOptions.RemoveEmptyEntries)
        .Select(field => field.Trim().ToLowerInvariant())
        .ToArray();

      // Reached when the input held only commas, because RemoveEmptyEntries then leaves nothing.
      if (fieldsArray.Length == 0)
        return fields;

      if (fieldsArray.Contains("usersinfo"))
        fields |= UsageFields.Values.UsersInfo;

      if (fieldsArray.Contains("organizationinfo"))
        fields |= UsageFields.Values.OrganizationInfo;

      return fields;
    }

    public CloudOrganizationController(
        ICloudSEIDProviderFactory cloudProviderFactory,
        IAuthenticatePlasticCloudRequest requestAuthentication,
        INewOrganization createOrganization,
        IGetOrganizationInfo getOrganization,
        IOrganizationUsage organizationUsage,
        IEditOrganization editOrganization,
        IEraseOrganization eraseOrganization)
    {
      mProviderFactory = cloudProviderFactory;
      mRequestAuthentication = requestAuthentication;
      mNewOrganization = createOrganization;
      mGetOrganization = getOrganization;
      mOrganizationUsage = organizationUsage;
      mEditOrganization = editOrganization;
      mEraseOrganization = eraseOrganization;
    }

    /// <summary>
    /// One static logger named "CloudApi" is shared by every controller instance.
    /// </summary>
    readonly static ILog mLog = LogManager.GetLogger("CloudApi");

    readonly ICloudSEIDProviderFactory mProviderFactory;
    readonly IAuthenticatePlasticCloudRequest mRequestAuthentication;
    readonly INewOrganization mNewOrganization;
    readonly IGetOrganizationInfo mGetOrganization;
    readonly IOrganizationUsage mOrganizationUsage;
    readonly IEditOrganization mEditOrganization;
    readonly IEraseOrganization mEraseOrganization;
  }

  /// <summary>
  /// Returns null for any organization, so with this factory registered every user and group action
  /// is answered with OrganizationNotFound.
  /// </summary>
  public class DefaultCloudSEIDProviderFactory : ICloudSEIDProviderFactory
  {
    ICloudSEIDProvider ICloudSEIDProviderFactory.GetAuthProvider(string organization)
    {
      return null;
    }
  }

  /// <summary>
  /// Asks the security factory for the organization's provider and wraps it through
  /// CloudSEIDProvider.FromSEIDProvider.
  /// </summary>
  public class CloudSEIDProviderFactory : ICloudSEIDProviderFactory
  {
    ICloudSEIDProvider ICloudSEIDProviderFactory.GetAuthProvider(string organization)
    {
      return CloudSEIDProvider.FromSEIDProvider(
        SecurityManager.SecurityFactory.GetAuthProvider(organization));
    }
  }

  /// <summary>
  /// Accepts every request without looking at the context, so while it is registered every token
  /// check in these controllers passes.
  /// </summary>
  public class AuthenticatePlasticCloudRequestMock : IAuthenticatePlasticCloudRequest
  {
    bool IAuthenticatePlasticCloudRequest.FromContext(HttpContext httpContext)
    {
      return true;
    }
  }
}
