/*
 * Remembers the first path seen for each instance number until Clear empties the map.
 */
using System.Collections.Generic;

namespace MimeZa.GameIntegration;

public sealed class NativeEventIdentityCache {
	private readonly Dictionary<int, string> paths = new();
	/// <summary>
	/// The first call wins, and any later currentPath for the same instance is ignored.
	/// </summary>
	public string Get(int instance, string currentPath) {
		if (!this.paths.TryGetValue(instance, out var path))
			this.paths[instance] = path = currentPath;
		return path;
	}
	public bool TryGet(int instance, out string path) => this.paths.TryGetValue(instance, out path);
	public void Clear() => this.paths.Clear();
}
