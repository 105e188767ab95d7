/*
 * Wraps a remark exam for display, marking it published when its version is above zero.
 */
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

public sealed class RemarkExamRow(RemarkExam E)
{
    public string Id => E.Id;
    public string Name => E.Name;
    public bool Published => E.PublishedVersion > 0;
    public string PublishedText => L.T("Published v:v", ("v", E.PublishedVersion));
}
