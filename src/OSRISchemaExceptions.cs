/*
 * Defines two exceptions for schema handling. One is raised when a schema parameter has no value;
 * when no message is given, it builds its own from the parameter and kind names. The other is a
 * plain exception for failures while applying a schema.
 */
using System;




using diskmgmt;




namespace OSRIUtils

{
    /// <summary>
    /// Records which parameter was blank and, optionally, the kind of schema it was missing from.
    /// </summary>
    public class OSRIBlankSchemaException : Exception

    {

        private string m_parameterName;

        private string m_kindName;



        /// <summary>
        /// Passes an empty base message so that the Message override falls back to the generated
        /// text.
        /// </summary>
        public OSRIBlankSchemaException(string argParameterName, string argKindName) : base(string.Empty)

        {

            m_parameterName = argParameterName;

            m_kindName = argKindName;

        }



        public OSRIBlankSchemaException(string argMessage, string argParameterName, string argKindName) : base(argMessage)

        {

            m_parameterName = argParameterName;

            m_kindName = argKindName;

        }



        public string ParameterName

        {

            get

            {

                return m_parameterName;

            }

        }



        public string KindName

        {

            get

            {

                return m_kindName;

            }

        }



        /// <summary>
        /// A non-empty message passed to the constructor always wins. Otherwise the text names the
        /// parameter, and adds the kind only when one is set. For example, parameter 'size' with
        /// kind 'OS' yields "...The size doesn't have a value in schema with the kind of OS."
        /// </summary>
        public override string Message

        {

            get

            {

                if (string.IsNullOrEmpty(base.Message))

                {

                    if (string.IsNullOrEmpty(m_kindName))

                    {

                        return string.Format("System cannot translate the schema. The {0} doesn't have a value.",

                            m_parameterName);

                    }

                    else

                    {

                        return string.Format("System cannot translate the schema. The {0} doesn't have a value in schema with the kind of {1}.",

                            m_parameterName, m_kindName);

                    }

                }

                return base.Message;

            }

        }

    }



    public class OSRIApplySchemaException : Exception

    {

        public OSRIApplySchemaException()

            : base()

        {

        }



        public OSRIApplySchemaException(string argMessage)

            : base(argMessage)

        {

        }

    }

}
