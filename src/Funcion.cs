/*
 * Declares empty classes Funcion and Cadenas in namespace Funcion, and Auditoria in SentAuditoria.
 */
namespace Funcion
{
	public class Funcion
	{
	}

	public class Cadenas
	{
	}
}

namespace SentAuditoria
{
	public class Auditoria
	{
	}
}
