/*
 * Creates a new executor on each call: a script runner built from the options for SQL, or a config
 * transformer on the site path joined with the config name.
 */
using System.IO;
using ZalteVik.Config;
using ZalteVik.Sql;

namespace ZalteVik.Common
{
    public class UpdateTypeFactory
    {
        private Options _options;

        public UpdateTypeFactory(Options options)
        {
            _options = options;
        }

        public virtual IUpdateExecuter GetExecutor(UpdateType type)
        {
            switch (type)
            {
                case UpdateType.Sql:
                    return new ScriptRunner(_options);
                case UpdateType.Config:
                    return new ConfigTransformer(Path.Combine(_options.SitePath, _options.ConfigName)); 
            }          

            // Any other value, including both flags combined, has no handler.
            throw new System.NotSupportedException("There is no handler for " + type);
        }
    }
}
