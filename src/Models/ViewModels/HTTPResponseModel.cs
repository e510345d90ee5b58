/*
 * Wraps a status code, message and optional payload.
 */
namespace Brivenia.Optimizely.Models.ViewModels;

public class HttpResponseModel
    {
        public int status { get; set; }
        public string message { get; set; }
        public object data { get; set; }

        /// <summary>
        /// Only this constructor defaults the status to 200; the others take it explicitly, and
        /// fields not passed stay null.
        /// </summary>
        public HttpResponseModel()
        {
            status = 200; //default OK
        }

        public HttpResponseModel(int status, string message)
        {
            this.status = status;
            this.message = message;
        }

        public HttpResponseModel(int status, string message, object data)
        {
            this.status = status;
            this.message = message;
            this.data = data;
        }
    }
