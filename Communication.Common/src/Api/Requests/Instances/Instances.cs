namespace Communication.Common.Api.Requests.Instances
{
    // Named in the usings of some descriptors; it holds no types.
}
