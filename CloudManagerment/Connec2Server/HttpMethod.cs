/*
 * Names four HTTP request verbs as enum members, numbered 0 to 3.
 */
namespace CloudManagerment.Connec2Server
{
    public enum HttpMethod
    {
        GET,
        POST,
        PATCH,
        DELETE
    }
}
