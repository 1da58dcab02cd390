// Stand-in helper for the Umbraco host: builds an object for one of Umbraco's service interfaces whose
// called members are answered by the given functions; any other member throws, as nothing calls it here.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UmbracoHost;

public class StandIn : DispatchProxy
{
    private Dictionary<string, Func<object?[], object?>> _members = new();

    public static T Create<T>(Dictionary<string, Func<object?[], object?>> members)
        where T : class
    {
        T standIn = Create<T, StandIn>();
        ((StandIn)(object)standIn)._members = members;
        return standIn;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        string name = targetMethod!.Name;
        if (!_members.TryGetValue(name, out Func<object?[], object?>? member))
        {
            throw new NotSupportedException($"{targetMethod.DeclaringType?.Name}.{name} is not part of the stand-in host");
        }

        return member(args ?? []);
    }
}
