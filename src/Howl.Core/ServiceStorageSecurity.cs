/*
 * Keeps the service data directory locked down on Windows: it builds the directory ACL, checks
 * that every protected path is owned and writable only by trusted identities, and stores the
 * operator SID list in operators.json. ReadOperators and Ensure both run ValidateProtectedPath
 * before trusting any content. Ensure then reapplies the canonical ACL, with the operators it has
 * just read. AuthorizeUser checks for an administrator, writes the extended list through a
 * temporary file, and calls Ensure again so the new ACL takes effect.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Security.AccessControl; using System.Security.Principal; using System.Text.Json; namespace Howl.Core
{
 [System.Runtime.Versioning.SupportedOSPlatform("windows")] public static class ServiceStorageSecurity
 {
  static readonly SecurityIdentifier SystemSid=new(WellKnownSidType.LocalSystemSid,null),AdminSid=new(WellKnownSidType.BuiltinAdministratorsSid,null);
  public static string DirectoryPath=>HowlPaths.ServiceDataDir;static string OperatorsFile=>Path.Combine(DirectoryPath,"operators.json");
  /// <summary>
  /// The DACL is protected, so nothing is inherited from the parent. Container and object
  /// inheritance pass these rules to every entry below the directory.
  /// </summary>
  public static DirectorySecurity BuildDirectoryAcl(IEnumerable<string>operators){var acl=new DirectorySecurity();acl.SetAccessRuleProtection(true,false);acl.SetOwner(AdminSid);const InheritanceFlags i=InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit;
   foreach(var sid in new[]{SystemSid,AdminSid})acl.AddAccessRule(new(sid,FileSystemRights.FullControl,i,PropagationFlags.None,AccessControlType.Allow));
   // Operators get read and execute rights only, and Distinct drops repeated SIDs. A malformed SID
   // string makes the SecurityIdentifier constructor throw.
   foreach(var sid in operators.Distinct())acl.AddAccessRule(new(new SecurityIdentifier(sid),FileSystemRights.ReadAndExecute,i,PropagationFlags.None,AccessControlType.Allow));return acl;}
  /// <summary>
  /// Besides SYSTEM and Administrators, only this one fixed service SID counts as trusted.
  /// </summary>
  public static bool IsTrustedOwner(SecurityIdentifier owner)=>owner.Equals(SystemSid)||owner.Equals(AdminSid)||owner.Value=="S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
  /// <summary>
  /// Inherited rules are checked as well as explicit ones. CreateFiles has the same flag value as
  /// WriteData, so ordinary writes to file data are caught too.
  /// </summary>
  public static bool HasUntrustedWrite(FileSystemSecurity acl)=>acl.GetAccessRules(true,true,typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().Any(rule=>rule.AccessControlType==AccessControlType.Allow&&(rule.FileSystemRights&(FileSystemRights.CreateFiles|FileSystemRights.AppendData|FileSystemRights.WriteExtendedAttributes|FileSystemRights.DeleteSubdirectoriesAndFiles|FileSystemRights.WriteAttributes|FileSystemRights.Delete|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership))!=0&&!IsTrustedOwner((SecurityIdentifier)rule.IdentityReference));
  public static void ValidateProtectedPath(string path,bool directory)
  {
   if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new UnauthorizedAccessException("Howl: перенаправленный системный путь запрещён.");
   var acl=directory?(FileSystemSecurity)new DirectoryInfo(path).GetAccessControl():new FileInfo(path).GetAccessControl();
   if(acl.GetOwner(typeof(SecurityIdentifier))is not SecurityIdentifier owner||!IsTrustedOwner(owner)||HasUntrustedWrite(acl))throw new UnauthorizedAccessException("Howl: системные файлы доступны для изменения обычному пользователю. Требуется восстановление установки.");
   // A file with more than one hard link could be changed through another path that these checks
   // never see.
   if(!directory&&Core.WindowsPipeIdentity.LinkCount(path)!=1)throw new UnauthorizedAccessException("Howl: жёсткие ссылки в системном каталоге запрещены.");
  }
  public static IReadOnlyList<string> ReadOperators()
  {if(!Directory.Exists(DirectoryPath))return[];ValidateProtectedPath(DirectoryPath,true);if(!File.Exists(OperatorsFile))return[];ValidateProtectedPath(OperatorsFile,false);
   // The 16 KB size limit is enforced before the file is parsed. A JSON null deserializes to null
   // and is rejected.
   if(new FileInfo(OperatorsFile).Length>16*1024)throw new UnauthorizedAccessException("Howl: неверный список доступа.");
   var values=JsonSerializer.Deserialize<string[]>(File.ReadAllText(OperatorsFile))??throw new UnauthorizedAccessException("Howl: неверный список доступа.");
   if(values.Length>64)throw new UnauthorizedAccessException("Howl: неверный список доступа.");foreach(var v in values)ValidateOperatorSid(v);return values;}
  /// <summary>
  /// A SID passes if it is an account SID under S-1-5-21-, or if it has the S-1-12-1- prefix. Group
  /// and well-known SIDs are rejected.
  /// </summary>
  static void ValidateOperatorSid(string value){var sid=new SecurityIdentifier(value);if((!sid.IsAccountSid()||!value.StartsWith("S-1-5-21-",System.StringComparison.Ordinal))&&!value.StartsWith("S-1-12-1-",System.StringComparison.Ordinal))throw new System.ArgumentException("Разрешена только конкретная учётная запись Windows.");}
  /// <summary>Создаёт каталог сервиса, закрывает неожиданный состав и накладывает канонические права после полной проверки всех компонентов.</summary>
  public static void Ensure()
  {
   var dir=new DirectoryInfo(DirectoryPath);
   // A new directory starts with no operators. Its ACL is widened at the end of Ensure.
   if(!dir.Exists)dir.Create(BuildDirectoryAcl([]));
   ValidateProtectedPath(DirectoryPath,true);var ops=ReadOperators();
   var entries=Directory.EnumerateFileSystemEntries(DirectoryPath,"*",SearchOption.TopDirectoryOnly).ToList();
   // More than 1000 top-level entries makes Ensure refuse to continue.
   if(entries.Count>1000)throw new UnauthorizedAccessException("Howl: неожиданный состав системного каталога.");
   // Every entry is validated before the directory ACL is changed.
   foreach(var path in entries)ValidateProtectedPath(path,Directory.Exists(path));
   dir.SetAccessControl(BuildDirectoryAcl(ops));
   foreach(var path in entries)
   {
    if(Directory.Exists(path))throw new UnauthorizedAccessException("Howl: неожиданный вложенный каталог.");
    // An empty, unprotected DACL removes the file's explicit rules. The file is then left with
    // only what it inherits from the directory ACL that was just applied.
    var acl=new FileSecurity();acl.SetAccessRuleProtection(false,false);new FileInfo(path).SetAccessControl(acl);
   }
  }
  public static void AuthorizeUser(string sid)
  {
   using var identity=WindowsIdentity.GetCurrent();
   if(!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))throw new UnauthorizedAccessException("Требуется подтверждение администратора.");
   ValidateOperatorSid(sid);
   Ensure();
   // Distinct makes adding an already authorized SID harmless.
   var set=ReadOperators().Append(sid).Distinct().ToArray();
   var tmp=Path.Combine(DirectoryPath,$"operators-{System.Guid.NewGuid():N}.tmp");
   // The temporary file is flushed to disk and given Administrators as owner before File.Move
   // replaces operators.json. The final Ensure then applies the new operator rights. If the move
   // fails, the finally block deletes the leftover temporary file.
   try{using(var stream=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){var bytes=JsonSerializer.SerializeToUtf8Bytes(set);stream.Write(bytes);stream.Flush(true);}var acl=new FileSecurity();acl.SetOwner(AdminSid);new FileInfo(tmp).SetAccessControl(acl);File.Move(tmp,OperatorsFile,true);Ensure();}finally{if(File.Exists(tmp))File.Delete(tmp);}
  }
 }
}
