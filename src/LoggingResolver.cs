/*
 * Extends XmlUrlResolver so every URI resolution and entity fetch requested through it is appended
 * as one line to a caller-owned StringBuilder, then handed unchanged to the base resolver, whose
 * result is returned as is.
 */
using System;
using System.Text;
using System.Xml;

namespace ObdeVo
{
    // Resolver que loga cada Uri resolvida/acessada
    internal class LoggingResolver : XmlUrlResolver
    {
        private readonly StringBuilder _log;

        public LoggingResolver(StringBuilder log)
        {
            _log = log;
        }

        public override Uri ResolveUri(Uri baseUri, string relativeUri)
        {
            Uri resolved = base.ResolveUri(baseUri, relativeUri);
            _log.AppendLine($"[ResolveUri] base={baseUri} rel={relativeUri} -> {resolved}");
            return resolved;
        }

        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            _log.AppendLine($"[GetEntity] {absoluteUri}");
            return base.GetEntity(absoluteUri, role, ofObjectToReturn);
        }
    }
}
