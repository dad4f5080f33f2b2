// Stand-in for Volo.Abp.Ddd.Application.Contracts (not served): the DTO base types the module uses.
using System.Collections.Generic;

namespace Volo.Abp.Application.Dtos;

public class EntityDto<TKey>
{
    public TKey Id { get; set; }
}

public class ListResultDto<T>
{
    public IReadOnlyList<T> Items { get; set; } = new List<T>();

    public ListResultDto()
    {
    }

    public ListResultDto(IReadOnlyList<T> items)
    {
        Items = items;
    }
}

public class PagedResultDto<T> : ListResultDto<T>
{
    public long TotalCount { get; set; }

    public PagedResultDto()
    {
    }

    public PagedResultDto(long totalCount, IReadOnlyList<T> items) : base(items)
    {
        TotalCount = totalCount;
    }
}

public class PagedResultRequestDto
{
    public int SkipCount { get; set; }

    /// <summary>
    /// Unlike ABP, values below 1 or above 1000 are not rejected.
    /// </summary>
    public int MaxResultCount { get; set; } = 10;
}
