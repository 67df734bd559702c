/*
 * Unit tests, with no network, for the netco message frames and the Norvinia queue.
 * CybeBexAuthFrame must read the sign-in fields and keep userinfo and groupinfo as raw JSON text
 * both ways. DSUserResponseFrame must read a DS reply wrapped in a one-element array with a nested
 * group object. DSUpdateResponseFrame must lower-case the status. ThreadSafeMsgQueue must keep
 * order, hold items while processing is off, and go on after a handler throws.
 */
using System;
using System.Collections.Generic;
using netco;
using Norvinia.Queue;
using Xunit;

namespace Ich.Tests
{
    /// <summary>
    /// The frames and the queue that the hub's jobs rest on.
    /// </summary>
    public class HubRuleTests
    {
        [Fact]
        public void AuthFrameReadsTheSignInFieldsAndWritesInfoRaw()
        {
            // The key originip fills the origin_ip field.
            var frame = new CybeBexAuthFrame("{ \"trnid\": \"5\", \"verb\": \"auth.password\", \"username\": \"u\", \"password\": \"p\", \"newpassword\": \"n\", \"originip\": \"1.2.3.4\", \"servicename\": \"s\", \"securesessionid\": \"id\", \"userinfo\": { \"_id\": 1 }, \"groupinfo\": { \"ui_name\": \"G\" } }");
            IchMsgAuthContent c = frame.Content;
            Assert.Equal(new[] { "5", "auth.password", "u", "p", "n", "1.2.3.4", "s", "id" }, new[] { c.trnid, c.verb, c.username, c.password, c.newpassword, c.origin_ip, c.servicename, c.securesessionid });
            // Nested objects are kept as their source text rather than split into fields.
            Assert.Equal("{ \"_id\": 1 }", c.userinfo_json);
            Assert.Equal("{ \"ui_name\": \"G\" }", c.groupinfo_json);

            var answer = new CybeBexAuthFrame();
            answer.Content.authstatus = "ok";
            answer.Content.userinfo_json = "{ \"_id\": 1 }";
            // An empty groupinfo_json leaves the groupinfo key out, as checked at 370.
            answer.Content.groupinfo_json = "";
            string json = answer.ToStringJSON();
            // An unset session id is written as null, and userinfo is written raw as the last key.
            Assert.EndsWith("\"authstatus\": \"ok\",  \"securesessionid\": null, \"userinfo\" : { \"_id\": 1 }}", json);
            Assert.DoesNotContain("groupinfo", json);
            // Reading the written JSON gives back the same userinfo text.
            Assert.Equal("{ \"_id\": 1 }", new CybeBexAuthFrame(json).Content.userinfo_json);
            Assert.False(new CybeBexAuthFrame().FromJSONMessage("{ \"verb\": "));
        }

        [Fact]
        public void UserFrameReadsAReplyWrappedInAnArrayWithANestedGroup()
        {
            // The reply is wrapped in an array, its status is "OK" in upper case and grp_id is a
            // whole group object.
            var frame = new DSUserResponseFrame("[{ \"verb\": \"user.read\", \"status\": \"OK\", \"ts\": \"t\", \"error\": \"\", \"read\": [ { \"_id\": 3, \"username\": \"u\", \"password\": \"p\", \"firstname\": \"F\", \"lastname\": \"L\", \"url_landing\": \"/x\", \"url_last\": \"/y\", \"grp_id\": { \"_id\": 2, \"ui_name\": \"G\", \"is_admin\": true } } ] }]");
            DsUserResponseContent c = frame.GetContent();
            // The status is lower-cased.
            Assert.Equal("ok", c.status);
            Assert.Equal(3, c.user_id);
            Assert.Equal(new[] { "u", "p", "F", "L", "/x", "/y" }, new[] { c.user_username, c.user_password, c.user_firstname, c.user_lastname, c.user_url_landing, c.user_url_last });
            // The reply has no tmo_session_s, so 600 is used.
            Assert.Equal(600, c.user_tmo_session_s);
            Assert.Equal("{ \"_id\": 2, \"ui_name\": \"G\", \"is_admin\": true }", c.user_group);
            // The group id is taken from the nested object's _id, as text.
            Assert.Equal("2", c.user_group_id);
            // The user info leaves out the password and the group but includes the 600 default
            // timeout.
            Assert.Equal(" { \"_id\": 3,  \"username\": \"u\",  \"firstname\": \"F\",  \"lastname\": \"L\",  \"tmo_session_s\": 600,  \"url_landing\": \"/x\",  \"url_last\": \"/y\" } ", frame.ToStringUserInfo(null));

            var unknown = new DSUserResponseFrame("{ \"verb\": \"user.read\", \"status\": \"ok\", \"read\": [] }");
            // An empty read array gives an empty username rather than an exception.
            Assert.Equal("", unknown.GetContent().user_username);
        }

        [Fact]
        public void UpdateFrameReadsStatusAndError()
        {
            var frame = new DSUpdateResponseFrame();
            Assert.True(frame.FromJSONMessage("[{ \"verb\": \"user.update\", \"status\": \"Error\", \"ts\": \"t\", \"error\": \"unknown user\" }]"));
            // "Error" is lower-cased to "error".
            Assert.Equal("error", frame.GetContent().status);
            Assert.Equal("unknown user", frame.GetContent().error);
            Assert.Equal("user.update", frame.GetContent().verb);
            // Cut-off JSON makes FromJSONMessage return false.
            Assert.False(new DSUpdateResponseFrame().FromJSONMessage("{ \"status\": "));
        }

        [Fact]
        public void QueueKeepsOrderHoldsWhileOffAndGoesOnAfterAHandlerThrows()
        {
            var queue = new ThreadSafeMsgQueue<int>();
            var handled = new List<int>();
            var failed = new List<object>();
            queue.OnProcessItem += (sender, e) =>
            {
                // Item 2 throws, to show the queue goes on to item 3.
                if (e.queueItem == 2) throw new InvalidOperationException("two");
                handled.Add(e.queueItem);
            };
            // The exception event gets the failed item as RefObject.
            queue.OnProcessItemException += (sender, e) => failed.Add(e.RefObject);

            // With processing off, items pile up instead of being handled.
            queue.EnableProcessing(false);
            queue.Post(1);
            queue.Post(2);
            // Post and Enqueue add to the same queue in order.
            queue.Enqueue(3);
            // With items already waiting, WaitForItem(0) returns true at once.
            Assert.True(queue.WaitForItem(0));
            // While off, nothing is handled and nothing leaves the queue.
            Assert.Equal(0, queue.ProcessAllAvailableEvents());
            Assert.Equal(3, queue.Count);

            queue.EnableProcessing(true);
            // The count includes the failed item: all three are taken off, and the handlers see 1,
            // 2 and 3 in order.
            Assert.Equal(3, queue.ProcessAllAvailableEvents());
            Assert.Equal(new[] { 1, 3 }, handled);
            Assert.Equal(new object[] { 2 }, failed);
            Assert.True(queue.IsEmpty);
        }
    }
}
