/*
 * Changes the Windows access control list of one file or directory for a named account, adding,
 * replacing, denying or removing a set of rights according to a mode number. It reads the current
 * security descriptor, changes it in memory, and writes it back through the same DirectoryInfo or
 * FileInfo kind it came from. Errors are printed to the console and reported as false.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace JalsaVio {
    public class FilePermissionManager
    {
        /// <summary>
        /// 设置文件或文件夹的权限
        /// </summary>
        /// <param name="path">文件或文件夹的路径</param>
        /// <param name="user">目标用户</param>
        /// <param name="permission">目标权限</param>
        /// <param name="mode">
        /// 操作模式：
        /// 1. 添加权限
        /// 2. 覆盖设置权限
        /// 3. 禁止权限（显式拒绝）
        /// 4. 移除权限
        /// </param>
        /// <returns>操作是否成功</returns>
        public static bool SetPermission(string path, string user, FileSystemRights permission, int mode)
        {
            try
            {
                // 验证文件或文件夹是否存在
                if (!File.Exists(path) && !Directory.Exists(path))
                {
                    // A path that is neither an existing file nor an existing directory is
                    // reported without touching any ACL.
                    Console.WriteLine("路径不存在: " + path);
                    return false;
                }

                // 判断是文件还是文件夹
                bool isDirectory = Directory.Exists(path);

                // 获取当前的访问控制列表（ACL）
                FileSystemSecurity security = isDirectory
                    ? new DirectoryInfo(path).GetAccessControl()
                    : new FileInfo(path).GetAccessControl();

                // 创建用户的身份标识
                var account = new NTAccount(user);

                // 根据模式操作权限
                switch (mode)
                {
                    // With InheritanceFlags.None every rule below applies to this object only;
                    // child files and folders do not inherit it.
                    case 1: // 添加权限
                        var addRule = new FileSystemAccessRule(
                            account, permission,
                            InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow);
                        security.AddAccessRule(addRule);
                        break;

                    // SetAccessRule replaces the account's existing allow rules with this one
                    // instead of merging rights into them.
                    case 2: // 覆盖设置权限
                        var overrideRule = new FileSystemAccessRule(
                            account, permission,
                            InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow);
                        security.SetAccessRule(overrideRule);
                        break;

                    // A deny entry for these rights is added alongside any allow rules the account
                    // has.
                    case 3: // 禁止权限
                        var denyRule = new FileSystemAccessRule(
                            account, permission,
                            InheritanceFlags.None, PropagationFlags.None, AccessControlType.Deny);
                        security.AddAccessRule(denyRule);
                        break;

                    // Only the listed rights are taken out of the account's matching allow rules;
                    // deny rules are left as they are.
                    case 4: // 移除权限
                        var removeRule = new FileSystemAccessRule(
                            account, permission,
                            InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow);
                        security.RemoveAccessRule(removeRule);
                        break;

                    // The exception is caught below, so an unknown mode also returns false with a
                    // message.
                    default:
                        throw new ArgumentException($"无效的模式: {mode}");
                }

                // 应用修改后的 ACL
                if (isDirectory)
                {
                    // Nothing changes on disk until this write; the cast matches because the
                    // descriptor was read from the same kind of object.
                    DirectoryInfo dirInfo = new DirectoryInfo(path);
                    dirInfo.SetAccessControl((DirectorySecurity)security);
                }
                else
                {
                    FileInfo fileInfo = new FileInfo(path);
                    fileInfo.SetAccessControl((FileSecurity)security);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any failure in reading, changing or writing the ACL ends here.
                Console.WriteLine("操作失败: " + ex.Message);
                return false;
            }
        }
    }
}
