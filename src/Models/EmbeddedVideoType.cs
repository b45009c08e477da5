/*
 * Video hosts recognised for embedding; Unknown is used when neither host matches.
 */
namespace Application.Common.Umbraco.Models;

public enum EmbeddedVideoType
{
    YouTube,
    Vimeo,
    Unknown
}
