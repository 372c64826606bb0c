namespace HostToolkit;
/// <summary>
/// Why an AI request failed. None is zero, the value of an unset field.
/// </summary>
internal enum AiErr { None, Timeout, Network, Balance, Auth, RateLimit, Model, Forbidden, Server, BadRequest, Unknown, NoKey, NoModel, NoUrl, Format, Empty, Upstream }
