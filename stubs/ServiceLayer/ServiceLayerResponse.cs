// Stand-in for the maker's ServiceLayer library, which no package registry serves: the result type that
// carries either data or information (errors, warnings), with only the members that the project calls.
// Its properties have public setters so that JSON (the licensing server's answers) carries it both ways.
namespace ServiceLayer;

public enum InformationType
{
    Error,
    Warning
}

public record Information(string Description, InformationType Type);

public class ServiceLayerResponse
{
    public List<Information> Information { get; set; } = new();

    public bool HasErrors() => Information.Any(i => i.Type == InformationType.Error);

    public ServiceLayerResponse AddInfo(InformationType type, string description) => AddInfo(description, type);

    public ServiceLayerResponse AddInfo(string description, InformationType type) => AddInfo(new[] { new Information(description, type) });

    public ServiceLayerResponse AddInfo(IEnumerable<Information> information)
    {
        Information.AddRange(information);
        return this;
    }
}

public class ServiceLayerResponse<T> : ServiceLayerResponse
{
    public ServiceLayerResponse()
    {
    }

    public ServiceLayerResponse(T data)
    {
        Data = data;
    }

    // The optional data keeps `new(new(...))` with a single data argument bound to the constructor above.
    public ServiceLayerResponse(IEnumerable<Information> information, T? data = default)
    {
        AddInfo(information);
        Data = data;
    }

    public T? Data { get; set; }

    public ServiceLayerResponse<T> AddData(T data)
    {
        Data = data;
        return this;
    }

    public new ServiceLayerResponse<T> AddInfo(InformationType type, string description) => AddInfo(description, type);

    public new ServiceLayerResponse<T> AddInfo(string description, InformationType type) => AddInfo(new[] { new Information(description, type) });

    public new ServiceLayerResponse<T> AddInfo(IEnumerable<Information> information)
    {
        base.AddInfo(information);
        return this;
    }
}
