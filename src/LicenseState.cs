/*
 * Holds the persisted license record and a read-only snapshot of its computed status, where
 * Allowed is true only for Trial and Activated.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace Rise {
 internal sealed class SystemLicenseClock:ILicenseClock{public DateTimeOffset UtcNow{get{return DateTimeOffset.UtcNow;}}}
 /// <summary>
 /// Validate throws unless InstallId is 32 hex digits, StartedAt is in 2020 or later and at least
 /// 14 days below the maximum date, LastSeen is not before StartedAt, and any code has at most 8192
 /// characters; a null code passes.
 /// </summary>
 [DataContract]public sealed class LicenseState{[DataMember]public DateTimeOffset StartedAt;[DataMember]public DateTimeOffset LastSeen;[DataMember]public string InstallId;[DataMember]public string LicenseCode;public LicenseState Copy(){return (LicenseState)MemberwiseClone();}internal void Validate(){Guid id;if(!Guid.TryParseExact(InstallId,"N",out id)||StartedAt.Year<2020||LastSeen<StartedAt||StartedAt>DateTimeOffset.MaxValue.AddDays(-14)||(LicenseCode!=null&&LicenseCode.Length>8192))throw new InvalidDataException("Invalid license state.");}}
 public sealed class LicenseSnapshot{
  public LicenseStatus Status{get;internal set;}
  public DateTimeOffset EndsAt{get;internal set;}
  public TimeSpan Remaining{get;internal set;}
  public bool Allowed{get{return Status==LicenseStatus.Trial||Status==LicenseStatus.Activated;}}
 }
}
