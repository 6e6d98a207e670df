// Stand-in markers for namespaces that the library imports but calls nothing from. An empty
// namespace does not cross an assembly, so each gets one internal marker type here.
namespace log { internal class NamespaceMarker { } }
namespace LogCenter { internal class NamespaceMarker { } }
namespace WmiWrapperLib { internal class NamespaceMarker { } }
namespace TorritixEMCDataModel { internal class NamespaceMarker { } }
namespace Unattend_Utils { internal class NamespaceMarker { } }
namespace FileUtilities { internal class NamespaceMarker { } }
namespace diskmgmt.Wrappers { internal class NamespaceMarker { } }
namespace utilities.Rollback { internal class NamespaceMarker { } }
namespace TorritixExcaliburShare.ErrorCode { internal class NamespaceMarker { } }
