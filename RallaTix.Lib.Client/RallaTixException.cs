/*
 * An exception whose message doubles as a short error code, such as REQ_ERR_NO_CONTENT, exposed
 * again as UserFacingErrorCode.
 */
using System;

namespace RallaTix.Lib.Client {
    public class RallaTixException : Exception {

        public string UserFacingErrorCode { get; }

        public RallaTixException(string code) : base(code) {
            UserFacingErrorCode = code;
        }

    }

}
