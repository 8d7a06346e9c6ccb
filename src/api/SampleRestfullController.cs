/*
 * Returns a fixed list of seven city/value pairs as JSON to anonymous GET callers. No input or
 * database is involved, so every call yields the same data.
 */
using System.Net.Http;
using System.Web.Http;

namespace Web.api
{
    public class SampleRestfullController : ApiController
    {
        [AllowAnonymous]
        public IHttpActionResult get()
        {
            var d = new
            {
                items = new[]
                    {
                        new { city = "تهران", value = 100 },
                        new { city = "اصفهان", value = 120 },
                        new { city = "مرکزی", value = 90 },
                        new { city = "خراسان", value = 80 },
                        new { city = "تبریز", value = 110 },
                        new { city = "شیراز", value = 100 },
                        new { city = "سمنان", value = 95 },
                    }
            };

            return Ok(d);
        }
    }
}
