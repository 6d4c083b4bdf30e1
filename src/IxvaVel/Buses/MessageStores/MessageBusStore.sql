-- Tables of PostgreSqlMessageBusStore.
CREATE TABLE IF NOT EXISTS message_handler_results (
    id bigserial PRIMARY KEY,
    message_id uuid NOT NULL,
    routing_key text,
    message_type text NOT NULL,
    message_body text,
    handler_node text,
    logged timestamp NOT NULL,
    handle_result text NOT NULL,
    result_message text
);

CREATE TABLE IF NOT EXISTS consumer_error_messages (
    id bigserial PRIMARY KEY,
    routing_key text,
    exchange text,
    orignal_message text,
    exception text,
    process_times integer NOT NULL,
    can_retry integer NOT NULL,
    retry_now integer NOT NULL,
    retry_lock text,
    logged timestamp NOT NULL
);
