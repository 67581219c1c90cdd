// Stand-in for OrchardCore's pager: the page asked for and its size.
namespace OrchardCore.Navigation;

public class PagerParameters
{
    public int? Page { get; set; }

    public int? PageSize { get; set; }
}

public class Pager
{
    public Pager(PagerParameters pagerParameters, int defaultPageSize)
    {
        Page = Math.Max(pagerParameters?.Page ?? 1, 1);
        PageSize = pagerParameters?.PageSize is > 0 and var size ? size : defaultPageSize;
    }

    public int Page { get; set; }

    public int PageSize { get; set; }
}
