// Stand-in for the host's pipelines (Sitecore.Pipelines): runs the processors configured under
// <sitecore><pipelines><NAME>, each created from its type with its child elements set as
// properties, then called through Process(args).
using System;
using System.Xml;
using Sitecore.Configuration;
using Sitecore.Reflection;

namespace Sitecore.Pipelines
{
    public class PipelineArgs
    {
    }

    public static class CorePipeline
    {
        public static void Run(string pipelineName, PipelineArgs args)
        {
            var pipeline = ConfigReader.GetConfigNode("pipelines/" + pipelineName);
            if (pipeline == null)
                return;
            foreach (XmlNode node in pipeline.SelectNodes("processor"))
            {
                var processor = ReflectionUtil.CreateObject(node.Attributes["type"].Value);
                foreach (XmlNode property in node.ChildNodes)
                {
                    if (property.NodeType == XmlNodeType.Element)
                        processor.GetType().GetProperty(property.Name).SetValue(processor, property.InnerText);
                }
                processor.GetType().GetMethod("Process", new[] { args.GetType() }).Invoke(processor, new object[] { args });
            }
        }
    }
}
