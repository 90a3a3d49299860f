/*
 * Holds one settable uploadUrl string and has no logic of its own.
 */
namespace CALBELIX.API.OneDrive {
    public sealed class PostFileResponse {
        public string uploadUrl { get; set; }
    }
}
