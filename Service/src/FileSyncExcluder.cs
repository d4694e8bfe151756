/*
 * Compiles semicolon-separated glob rules into four regex lists, sorted by whether a rule names a
 * file or a path and whether it targets a directory. Relative paths are then tested against them.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Service;

/// <summary>
/// 文件同步排除规则（分号分隔）：通配符 * ? **；无斜杠按文件名匹配（任意层级）；含斜杠按相对路径匹配；
/// 结尾 / 排除整个目录（无其它斜杠时为任意层级的同名目录）。不区分大小写。
/// </summary>
public sealed class FileSyncExcluder
{
    private readonly List<Regex> _names = new();
    private readonly List<Regex> _paths = new();
    private readonly List<Regex> _dirNames = new();
    private readonly List<Regex> _dirPaths = new();

    public FileSyncExcluder(string? globs)
    {
        foreach (var raw in (globs ?? string.Empty).Split(';'))
        {
            var glob = raw.Trim().Replace('\\', '/');
            if (glob.Length == 0)
            {
                continue;
            }

            // The trailing slash is noted before slashes are trimmed, so /logs/ becomes a
            // directory rule logs and a lone / is dropped.
            var isDir = glob.EndsWith("/", StringComparison.Ordinal);
            glob = glob.Trim('/');
            if (glob.Length == 0)
            {
                continue;
            }

            var list = glob.Contains('/') ? (isDir ? _dirPaths : _paths) : (isDir ? _dirNames : _names);
            list.Add(ToRegex(glob));
        }
    }

    public bool HasRules => _names.Count + _paths.Count + _dirNames.Count + _dirPaths.Count > 0;

    public bool IsExcluded(string relativePath)
    {
        var segments = relativePath.Replace('\\', '/').Trim('/').Split('/');
        var path = string.Join("/", segments);
        // Name rules test only the last segment, and path rules test the whole normalized path.
        if (_names.Any(r => r.IsMatch(segments[segments.Length - 1])) || _paths.Any(r => r.IsMatch(path)))
        {
            return true;
        }

        // Directory rules test every ancestor but not the file itself; for a/b/c.txt, the rule b/
        // matches segment b, and a/b/ matches the prefix a/b.
        for (var i = 0; i < segments.Length - 1; i++)
        {
            var dirPath = string.Join("/", segments, 0, i + 1);
            if (_dirNames.Any(r => r.IsMatch(segments[i])) || _dirPaths.Any(r => r.IsMatch(dirPath)))
            {
                return true;
            }
        }

        return false;
    }

    private static Regex ToRegex(string glob)
    {
        var sb = new StringBuilder("^");
        for (var i = 0; i < glob.Length; i++)
        {
            if (glob[i] == '*' && i + 1 < glob.Length && glob[i + 1] == '*')
            {
                i++;
                var slash = i + 1 < glob.Length && glob[i + 1] == '/';
                i += slash ? 1 : 0;
                sb.Append(slash ? "(?:.*/)?" : ".*");
            }
            else
            {
                // A single * or ? never crosses a slash; for example, *.tmp becomes ^[^/]*\.tmp$.
                sb.Append(glob[i] switch { '*' => "[^/]*", '?' => "[^/]", _ => Regex.Escape(glob[i].ToString()) });
            }
        }

        return new Regex(sb.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
