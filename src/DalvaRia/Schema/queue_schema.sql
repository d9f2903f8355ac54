-- The central run queue (one for all users): enqueue_strategy_run writes its jobs here, the backtest
-- worker takes them. user_schema names the user schema that holds the job's strategy.

CREATE DATABASE IF NOT EXISTS SYSAFEN;

CREATE TABLE IF NOT EXISTS SYSAFEN.job_queue (
    id          BIGINT AUTO_INCREMENT PRIMARY KEY,
    user_schema VARCHAR(64) NOT NULL,
    strategy_id BIGINT NOT NULL,
    user_id     BIGINT NULL,
    priority    INT NOT NULL DEFAULT 0,
    status      VARCHAR(16) NOT NULL DEFAULT 'queued',
    run_id      BIGINT NULL,
    created_at  DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    INDEX (status, priority, id),
    INDEX (user_schema, strategy_id)
);
