// Namespaces the first commit imports that hold no type yet.
namespace BLL.Cms { }
namespace BLL.Setting { }
namespace BLL.Tools { }
namespace BLL.Service { }
namespace BLL.Telerik { }
namespace Web.Models { }
namespace BLL.Exceptions { }
namespace WebGrease.Css.Ast { }
namespace WebGrease.Css.Extensions { }
namespace BLL.Resource { }
namespace BLL.Charting { }
namespace BLL.Config { }
namespace BLL.Email { }
namespace BLL.FormManager { }
namespace BLL.Integrations { }
