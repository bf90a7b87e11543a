/*
 * Turns the JSON reply of a VPP manage-licenses call into a status, the asset read from the same
 * root object, and arrays of association and disassociation outcomes. The nested AssociationResult
 * parses each array element into a license id, a target (device serial or user id) and any error.
 * Merge folds another reply into an existing instance by appending both arrays and combining the
 * two statuses, so several replies can build up one result.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welronix.Remote.Apple.Vpp
{
  public class VppManageLicensesResult
  {
    #region Properties

    public VppManagedLicensesStatus Status { get; private set; }

    public VppAsset Asset { get; private set; }

    public AssociationResult[] Associations { get; private set; }

    public AssociationResult[] Disassociations { get; private set; }

    #endregion

    #region Constructors and destructors

    /// <summary>
    /// Starts with empty arrays and status None, so a reply with neither list, or an instance used
    /// only as a Merge target, still gives enumerable arrays. Asset stays null here until Merge
    /// copies one in.
    /// </summary>
    internal VppManageLicensesResult()
    {
      Associations = new AssociationResult[0];
      Disassociations = new AssociationResult[0];
      Status = VppManagedLicensesStatus.None;
    }

    internal VppManageLicensesResult(string json) : this(JObject.Parse(json)) { }

    public VppManageLicensesResult(JObject jsonObject) : this()
    {
      JToken token;
      // The status must be an integer, or the cast throws. Only 0, -1 and -3 are mapped, so a
      // status of -2, for example, leaves Status at None instead of failing.
      if ((token = jsonObject["status"]) != null)
      {
        switch ((int)token)
        {
          case 0:
            Status = VppManagedLicensesStatus.Success;
            break;
          case -1:
            Status = VppManagedLicensesStatus.FailedCompletely;
            break;
          case -3:
            Status = VppManagedLicensesStatus.FailedPartly;
            break;
        }
      }
      else
      {
        throw new VppException("Mandatory status field is missing");
      }

      // Since the JSON contains Asset information we simply read from root
      Asset = new VppAsset(jsonObject);

      // Associations
      JToken bulk = jsonObject["associations"];
      // A missing or non-array field keeps the empty array from the parameterless constructor.
      // Each element is cast to JObject, so an element that is not an object throws
      // InvalidCastException.
      if (bulk != null && bulk is JArray)
      {
        JArray array = (JArray)bulk;
        List<AssociationResult> associations = new List<AssociationResult>();
        foreach (JObject item in array)
          associations.Add(new AssociationResult(VppAssociationType.Association, item));
        Associations = associations.ToArray();
      }

      // Disassocications
      if ((bulk = jsonObject["disassociations"]) != null && bulk is JArray)
      {
        JArray array = (JArray)bulk;
        List<AssociationResult> disassociations = new List<AssociationResult>();
        // These elements use the Disassociation type, which makes AssociationResult skip
        // licenseIdStr.
        foreach (JObject item in array)
          disassociations.Add(new AssociationResult(VppAssociationType.Disassociation, item));
        Disassociations = disassociations.ToArray();
      }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Merges the specified <see cref="Welronix.Remote.Apple.Vpp.VppManageLicensesResult" /> into the calling instance
    /// This also create a new array for both associations and disassociations
    /// </summary>
    public void Merge(VppManageLicensesResult vppManageLicensesResult)
    {
      // Copy references of old array items. This is to avoid destroying the disassociations array in case of a failure in the process 
      List<AssociationResult> associations = new List<AssociationResult>(Associations);
      // New entries go after the existing ones in the new array.
      foreach (AssociationResult a in vppManageLicensesResult.Associations)
        associations.Add(a);
      Associations = associations.ToArray();

      List<AssociationResult> disassociations = new List<AssociationResult>(Disassociations);
      foreach (AssociationResult d in vppManageLicensesResult.Disassociations)
        disassociations.Add(d);
      Disassociations = disassociations.ToArray();

      // The first non-null asset is kept; a later one never replaces it.
      if (Asset == null && vppManageLicensesResult.Asset != null)
        Asset = vppManageLicensesResult.Asset;

      // A complete failure combined with any other outcome becomes FailedPartly, and FailedPartly
      // stays FailedPartly against a complete failure; any other pair takes the incoming status.
      // Example: FailedCompletely merged with Success gives FailedPartly, while Success merged
      // with FailedCompletely gives FailedCompletely.
      if (Status == VppManagedLicensesStatus.FailedCompletely && vppManageLicensesResult.Status != VppManagedLicensesStatus.FailedCompletely)
        Status = VppManagedLicensesStatus.FailedPartly;
      else if (Status == VppManagedLicensesStatus.FailedPartly && vppManageLicensesResult.Status == VppManagedLicensesStatus.FailedCompletely)
        Status = VppManagedLicensesStatus.FailedPartly;
      else
        Status = vppManageLicensesResult.Status;
    }

    #endregion

    #region Class: AssociationResult

    public class AssociationResult
    {
      #region Properties

      //The relevant fields in JSON object.

      /// <summary>
      /// The 'licenseIdStr' field includes unique identifier for the license (GUID)
      /// </summary>
      /// <remarks>Type: <see cref="System.String" /> - Only valid for <see cref="VppAssociationType.Association" /></remarks>
      public string LicenseId { get; private set; }

      /// <summary>
      /// The 'serialNumber' or 'clientUserIdStr' fields includes unique identifier for the user or devices
      /// </summary>
      /// <remarks>Type: <see cref="System.String" /></remarks>
      public string TargetId { get; private set; }

      public VppAssociationType AssociationType { get; private set; }

      public VppLicenseTargetType TargetType { get; private set; }

      /// <summary>
      /// Includes individual 'errorCode' and 'errorMessage' fields from JSON
      /// </summary>
      public VppError Error { get; private set; }

      #endregion

      #region Constructors and destructors

      /// <summary>
      /// LicenseId starts empty and stays empty for disassociations. TargetId has no default and
      /// stays null, with TargetType None, when neither target field is present.
      /// </summary>
      private AssociationResult(VppAssociationType associationType)
      {
        AssociationType = associationType;
        TargetType = VppLicenseTargetType.None;
        LicenseId = "";
      }

      internal AssociationResult(VppAssociationType associationType, JObject jsonObject) : this(associationType)
      {
        JToken token;
        if (associationType == VppAssociationType.Association)
        {
          if ((token = jsonObject["licenseIdStr"]) != null)
            LicenseId = (string)token;
        }

        // serialNumber is checked first, so an element with both fields is treated as a device
        // target and clientUserIdStr is ignored.
        if ((token = jsonObject["serialNumber"]) != null)
        {
          TargetId = (string)token;
          TargetType = VppLicenseTargetType.SerialNumber;
        }
        else if ((token = jsonObject["clientUserIdStr"]) != null)
        {
          TargetId = (string)token;
          TargetType = VppLicenseTargetType.ClientUserId;
        }

        // An Error is only created when errorCode is present; an errorMessage on its own is
        // ignored and HasError stays false.
        if ((token = jsonObject["errorCode"]) != null)
        {
          int errorCode = (int)token;

          string errorMessage = "";
          if ((token = jsonObject["errorMessage"]) != null)
            errorMessage = (string)token;

          // Codes defined in VppErrorCode use the typed constructor; any other integer keeps its
          // raw value through the int overload.
          if (Enum.IsDefined(typeof(VppErrorCode), errorCode))
            Error = new VppError((VppErrorCode)errorCode, errorMessage);
          else
            Error = new VppError(errorCode, errorMessage);
        }
      }

      #endregion

      #region Properties

      public bool HasError { get { return Error != null; } }

      #endregion
    }

    #endregion
  }
}
